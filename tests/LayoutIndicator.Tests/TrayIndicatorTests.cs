/*
 * Tests how SystrayWindowsIndicator finds the tray's language indicator and turns its text into a
 * layout index. Also tests MtaWorker, which runs work on its own thread and refuses work past a
 * limit. App.Start arguments and App.SetState set what the indicator reports, such as its name.
 * Read clears the indicator cache before each read so that a changed name is searched again. One
 * test swaps a private static language list by reflection and restores it in a finally block.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

using LayoutIndicator.Forms;
using LayoutIndicator.Helpers;
using LayoutIndicator.Indicators;
using LayoutIndicator.Properties;

namespace LayoutIndicator.Tests
{
    /// <summary>
    /// The layout read from the system tray's language indicator through the UI Automation
    /// stand-in (libole32.so, found on LD_LIBRARY_PATH).
    /// </summary>
    [Collection("Program")]
    public class TrayIndicatorTests
    {
        static int Read()
        {
            // Clearing the cache first makes each Read search again, which the tests rely on after
            // changing the indicator name.
            SystrayWindowsIndicator.ResetCache();
            return SystrayWindowsIndicator.ReadLayoutIndexAsync().Result;
        }

        [Fact]
        public void TrayIndicatorMode_FindsTheIndicatorAndItsLayout_AndExportsTheTree()
        {
            App.Start("layout=0x4190419");
            App.Change(settings => settings.isByTrayIndicator = true);
            Assert.True(App.WaitFor(() => SystrayWindowsIndicator.LayoutIndex == 0 && SystrayWindowsIndicator.IsAutomationElementFound));
            Assert.Equal(0, App.Run(() => MainForm.GetCurrentLayoutIndex()));

            // The exported tree must include the indicator's name, its layout text and the tray
            // window class it was found under.
            string file = SystrayWindowsIndicator.TreeToFileAsync().Result;
            string tree = File.ReadAllText(file);
            Assert.Contains("\"Keyboard Layouts\"", tree);
            Assert.Contains("ENG US keyboard", tree);
            Assert.Contains("TrayNotifyWnd", tree);
        }

        [Fact]
        public void IndicatorWithoutALayoutName_WarnsAndTurnsTheModeOff()
        {
            App.Start("tray_indicator_name=Language");
            App.Change(settings => settings.isByTrayIndicator = true);
            // The task from CheckWithWarningAsync is discarded. The test observes its effect
            // through the open forms and the setting instead.
            App.Run(() => { SystrayWindowsIndicator.ResetCache(); _ = SystrayWindowsIndicator.CheckWithWarningAsync(); });

            string title = MainForm.StringsResourceManager.GetString("messageBoxWarningTitle");
            // The warning is found among the open forms by a type name containing MessageBox and
            // by the localized warning title.
            Func<Form> warning = () => Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.GetType().Name.Contains("MessageBox") && form.Text == title);
            Assert.True(App.WaitFor(() => warning() != null && !Settings.Default.isByTrayIndicator, 8000));
            App.Run(() => warning().Close());
        }

        [Fact]
        public void LayoutName_MustBeAWholeToken_AndTheLongestNameWins()
        {
            App.Start("tray_indicator_name=ENG USB keyboard");
            // US inside USB is not a whole token, so that name yields -1, while the name US alone
            // maps to layout 0.
            Assert.Equal(-1, Read());
            App.SetState("tray_indicator_name", "US");
            Assert.Equal(0, Read());

            Type type = typeof(SystrayWindowsIndicator);
            var languages = type.GetField("languages", BindingFlags.Static | BindingFlags.NonPublic);
            object saved = languages.GetValue(null);
            try
            {
                var culture = System.Globalization.CultureInfo.InvariantCulture;
                // In these two layout names one is a prefix of the other. ENG US-International
                // contains US as well, and the longer name must win with index 1.
                languages.SetValue(null, new[]
                {
                    new SystemLanguage.LanguageInfo { LayoutName = "US", Culture = culture },
                    new SystemLanguage.LanguageInfo { LayoutName = "US-International", Culture = culture }
                });
                var byText = type.GetMethod("GetLayoutIndexByIndicatorText", BindingFlags.Static | BindingFlags.NonPublic);
                Assert.Equal(1, byText.Invoke(null, new object[] { "ENG US-International" }));
                Assert.Equal(0, byText.Invoke(null, new object[] { "ENG US" }));
            }
            finally
            {
                // The original list goes back even when an assertion fails, since later tests in
                // the collection share this static field.
                languages.SetValue(null, saved);
            }
        }

        [Fact]
        public void OnWindows11_TheCachedPathIsTriedFirst()
        {
            App.Start("windows_version=10.0.22631");
            App.Change(settings => settings.isWriteLog = true);
            // The first read clears the cache and the second does not, so the log must then show
            // the indicator found quickly by its cached path. The 1.5 s sleep gives the line time
            // to reach the file before it is read.
            Assert.Equal(0, Read());
            Assert.Equal(0, SystrayWindowsIndicator.ReadLayoutIndexAsync().Result);
            Thread.Sleep(1500);
            string log = File.ReadAllText(Path.Combine(App.DataFolder, "logs", DateTime.Today.ToString("yyyy-MM-dd") + ".log"));
            Assert.Contains("Быстро нашли индикатор по path", log);
        }

        [Fact]
        public void Worker_RefusesWorkPastItsLimit_OffItsThread_AndAfterDispose()
        {
            using (var release = new ManualResetEventSlim())
            {
                // With the last argument at 1, one job runs, one may wait, and a third is refused.
                var worker = new MtaWorker("test worker", null, 1);
                Task<bool> running = worker.RunAsync("blocks", () => release.Wait(5000));
                // The sleep lets the blocking job start, so the next job waits instead of running.
                Thread.Sleep(200);
                Task<int> waiting = worker.RunAsync("waits", () => 1);
                Task<int> refused = worker.RunAsync("refused", () => 2);
                // refused.Exception is read at once, so the task must already be faulted when
                // RunAsync returns. VerifyAccess throws here because the test thread is not the
                // worker's thread.
                Assert.IsType<InvalidOperationException>(refused.Exception.InnerException);
                Assert.Throws<InvalidOperationException>(() => worker.VerifyAccess());

                release.Set();
                // Wait returns true because release is set before its 5 s timeout.
                Assert.True(running.Result);
                Assert.Equal(1, waiting.Result);
                Assert.Equal(3, worker.RunAsync("on the worker", () => { worker.VerifyAccess(); return 3; }).Result);

                worker.Dispose();
                // After Dispose, RunAsync returns a task faulted with ObjectDisposedException
                // instead of throwing.
                Assert.IsType<ObjectDisposedException>(worker.RunAsync("late", () => 4).Exception.InnerException);
            }
        }
    }
}
