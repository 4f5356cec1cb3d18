using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

using LayoutIndicator.Forms;
using LayoutIndicator.Properties;

namespace LayoutIndicator.Tests
{
    /// <summary>
    /// The program running inside the test process the way it runs for its users: MainForm with a
    /// message loop on a UI thread of its own, the Windows stand-in answering from a state file
    /// and delivering the keys appended to a keys file. Tests change the stand-in's state or the
    /// settings and watch what the program does.
    /// </summary>
    static class App
    {
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "li-app-" + Guid.NewGuid().ToString("N"));
        public static readonly string StateFile = Path.Combine(Folder, "win32-stub.state");
        public static readonly string KeysFile = Path.Combine(Folder, "win32-stub.keys");
        public static readonly string DataFolder = App_Code.Helpers.FileHelper.dataPath;

        static MainForm form;
        static Thread uiThread;
        static Exception uiFailure;

        static App()
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(StateFile, "");
            File.WriteAllText(KeysFile, "");
            Environment.SetEnvironmentVariable("WIN32_STUB_STATE", StateFile);
            Environment.SetEnvironmentVariable("WIN32_STUB_KEYS", KeysFile);
            Settings.Default.Reset();
            Settings.Default.Save();

            // Until this static constructor ends, the UI thread touches no static member of this
            // class: it would wait for the constructor, which waits for it.
            var ready = new ManualResetEventSlim();
            MainForm made = null;
            Exception failure = null;
            // As Program does, what a window's event throws is caught (else the loop would end);
            // here the next call onto the UI thread throws it on in the test.
            Application.ThreadException += (sender, e) => uiFailure = e.Exception;
            var thread = new Thread(() =>
            {
                try
                {
                    made = new MainForm(new string[0]);
                }
                catch (Exception e)
                {
                    failure = e;
                }
                ready.Set();
                if (made != null)
                    Application.Run(made);
            }) { IsBackground = true, Name = "UI" };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.Wait();
            uiThread = thread;
            ProgramExit.IsStarted = true;
            if (failure != null)
                throw new InvalidOperationException("The program did not start", failure);
            form = made;
            WaitFor(() => made.IsHandleCreated && MainForm.isAppRun);
        }

        /// <summary>
        /// Closes the program as its Exit menu item does: hooks off, windows closed, message loop
        /// ended, so that no thread of it outlives the tests.
        /// </summary>
        public static void Exit()
        {
            form.BeginInvoke(new Action(MainForm.closeApplication));
            uiThread.Join(10000);
        }

        /// <summary>
        /// Starts the program (once) and sets the stand-in's state to these name=value lines and
        /// every setting, layout settings too, to its default, then lets the program show that.
        /// </summary>
        public static void Start(params string[] stateLines)
        {
            State(stateLines);
            Change(settings =>
            {
                settings.Reset();
                new App_Code.Helpers.LayoutSettingsStorage();
            });
            // The pointer rests in a corner, off where the programs that tests start as processes
            // open their windows: Mono's pointer query fails in a loop over a window that goes.
            Run(() =>
            {
                Cursor.Position = new System.Drawing.Point(1279, 1);
                MainForm._GetLayoutAndIndicate(0, 0);
            });
        }

        /// <summary>
        /// Starts the program (as Start does, Caps off unless the state lines say otherwise) with
        /// the layout read from Caps Lock (on = layout 1) and these further settings.
        /// </summary>
        public static void StartWithCaps(Action<Settings> change = null, params string[] stateLines)
        {
            Start(stateLines.Length > 0 ? stateLines : new[] { "caps=0" });
            Change(settings =>
            {
                settings.isByState = true;
                settings.isByCapsState = true;
                change?.Invoke(settings);
            });
        }

        public static T Run<T>(Func<T> function)
        {
            T result = (T)form.Invoke(function);
            Exception failure = Interlocked.Exchange(ref uiFailure, null);
            if (failure != null)
                throw new InvalidOperationException("The program failed on its UI thread", failure);
            return result;
        }

        public static void Run(Action action)
        {
            Run(() => { action(); return true; });
        }

        /// <summary>
        /// Queues an action on the UI thread without waiting, for one that opens a modal box.
        /// </summary>
        public static void Post(Action action)
        {
            form.BeginInvoke(action);
        }

        public static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public).GetValue(owner);
        }

        /// <summary>
        /// Calls an event handler of a window, as the event it is wired to would.
        /// </summary>
        public static void Raise(object owner, string handler, EventArgs args)
        {
            owner.GetType().GetMethod(handler, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .Invoke(owner, new object[] { owner, args });
        }

        public static void State(params string[] lines)
        {
            File.WriteAllLines(StateFile, lines);
        }

        /// <summary>
        /// A value the stand-in holds (or the program wrote back), or null.
        /// </summary>
        public static string StateValue(string name)
        {
            return File.ReadAllLines(StateFile).Where(line => line.StartsWith(name + "=")).Select(line => line.Substring(name.Length + 1)).FirstOrDefault();
        }

        public static void SetState(string name, string value)
        {
            State(File.ReadAllLines(StateFile).Where(line => !line.StartsWith(name + "=")).Concat(new[] { name + "=" + value }).ToArray());
        }

        public static void Keys(params string[] lines)
        {
            File.AppendAllLines(KeysFile, lines);
        }

        /// <summary>
        /// Changes settings as the settings window does: saved, applied, all indicators redrawn.
        /// </summary>
        public static void Change(Action<Settings> change)
        {
            Run(() =>
            {
                change(Settings.Default);
                Settings.Default.Save();
                MainForm.SettingsApply();
                Helpers.IndicationManager.ForceUpdateAll();
            });
        }

        /// <summary>
        /// Waits, with the program running, until the condition (checked on the UI thread) holds.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, int timeoutMs = 5000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(timeoutMs);
            while (DateTime.Now < end)
            {
                if (form != null && form.IsHandleCreated && Run(condition))
                    return true;
                Thread.Sleep(50);
            }
            return false;
        }
    }

    /// <summary>
    /// Every test class belongs to this collection, whose fixture closes the program once all
    /// tests have run.
    /// </summary>
    [CollectionDefinition("Program")]
    public class ProgramCollection : ICollectionFixture<ProgramExit>
    {
    }

    public sealed class ProgramExit : IDisposable
    {
        public static bool IsStarted;

        public void Dispose()
        {
            if (IsStarted)
                App.Exit();
        }
    }
}
