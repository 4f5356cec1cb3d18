using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

using App_Code.Corsair.CorsairSDK;
using LayoutIndicator.Forms;

namespace LayoutIndicator.Tests
{
    /// <summary>
    /// The Corsair keyboard lit in the layout's colour, through the SDK stand-in, whose keyboard
    /// writes its LED colours to corsair-keyboard.txt beside it.
    /// </summary>
    [Collection("Program")]
    public class CorsairTests
    {
        static string KeyboardLine(string folder, string name)
        {
            string file = Path.Combine(folder, "corsair-keyboard.txt");
            // Returns the text after "name=" on the first matching line, or null while the file is
            // missing or has no such line, so a wait simply polls again.
            return File.Exists(file) ? File.ReadAllLines(file).FirstOrDefault(line => line.StartsWith(name + "="))?.Substring(name.Length + 1) : null;
        }

        static string Hex(Color color) => $"#{color.R:X2}{color.G:X2}{color.B:X2}FF";

        /// <summary>
        /// Picks a value in a row of the advanced settings' grid: the grid's drop-down reports the
        /// choice to the form's handler.
        /// </summary>
        internal static void Choose(AdvancesSettingsForm form, int row, string value)
        {
            var grid = (DataGridView)typeof(AdvancesSettingsForm).GetField("dataGridView", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
            // Column 1 of the row holds the True/False value.
            grid.CurrentCell = grid.Rows[row].Cells[1];
            // A fresh box stands in for the grid's editing control and is passed to the handler as
            // its sender.
            var dropDown = new ComboBox();
            dropDown.Items.AddRange(new object[] { "True", "False" });
            dropDown.SelectedItem = value;
            typeof(AdvancesSettingsForm).GetMethod("ComboBox_SelectedIndexChanged", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(form, new object[] { dropDown, EventArgs.Empty });
        }

        [Fact]
        public void AdvancedSettingsEntry_LightsTheKeyboardInTheLayoutColour_AndOffDisconnects()
        {
            // The Corsair support entry is expected in row 4 of the grid, so this number must
            // follow the grid's order.
            const int corsairRow = 4;
            // Caps starts off, so layout 0 is shown and colour0 is expected first.
            App.StartWithCaps();
            string colour0 = Hex(App.Run(() => MainForm.EnsureLayoutSettingsStorage().PrimaryColorByIndex(0)));
            string colour1 = Hex(App.Run(() => MainForm.EnsureLayoutSettingsStorage().PrimaryColorByIndex(1)));

            AdvancesSettingsForm form = App.Run(() => { var f = new AdvancesSettingsForm(); f.Show(); return f; });
            App.Run(() => Choose(form, corsairRow, "True"));
            // The wait is longer than the default 5000 ms, because connecting takes time.
            Assert.True(App.WaitFor(() => KeyboardLine(App.DataFolder, "all") == colour0 && KeyboardLine(App.DataFolder, "connected") == "1", 8000));

            // Caps on selects layout 1, so the keyboard should turn colour1.
            App.SetState("caps", "1");
            Assert.True(App.WaitFor(() => KeyboardLine(App.DataFolder, "all") == colour1));

            App.Run(() => Choose(form, corsairRow, "False"));
            Assert.True(App.WaitFor(() => KeyboardLine(App.DataFolder, "connected") == "0"));
            // Turning the entry off must also leave the program's keyboard disconnected, not only
            // blank in the file.
            Assert.False(App.Run(() => MainForm.corsairKeyboard.isConnected()));
            App.Run(() => form.Close());
        }

        [Fact]
        public void StartedWithSupportOn_TheKeyboardIsLitWithoutAnyWindow()
        {
            using (var run = new ProgramRun("<isCorsairSupport>True</isCorsairSupport>"))
            using (Process program = run.Start())
            {
                try
                {
                    DateTime end = DateTime.Now.AddSeconds(20);
                    while (DateTime.Now < end && KeyboardLine(run.Folder, "all") == null)
                        Thread.Sleep(200);
                    Assert.Equal(Hex(Color.RoyalBlue), KeyboardLine(run.Folder, "all"));
                }
                finally
                {
                    // Kills the process whether or not the assertion passed, so it does not
                    // outlive the test.
                    if (!program.HasExited)
                        program.Kill();
                }
            }
        }

        [Fact]
        public void Keyboard_SendsALayoutOnce_NothingWhileOff_ReadsTheDeviceAndItsLeds_AndConnectsAgainAfterTheSessionEnds()
        {
            App.Start();
            CorsairKeyboard keyboard = App.Run(() =>
            {
                // The SDK file is copied into the data folder before the keyboard is made.
                global::App_Code.Corsair.CorsairLib.CorsairApi.CopyDllToDataDir();
                return new CorsairKeyboard();
            });
            // Before Connect, nothing is sent.
            Assert.False(keyboard.SetLayoutColor(0, Color.Red));

            using (var connected = new ManualResetEventSlim())
            {
                keyboard.Connect(connected.Set);
                Assert.True(connected.Wait(8000));
            }
            // Connected, but App.Start reset isCorsairSupport to off, so the colour is still
            // refused.
            Assert.False(keyboard.SetLayoutColor(0, Color.Red));

            App.Change(settings => settings.isCorsairSupport = true);
            Assert.Equal("{stub-keyboard-1}", keyboard.id);
            Assert.True(keyboard.SetLayoutColor(0, Color.Red));
            Assert.Equal("#FF0000FF", KeyboardLine(App.DataFolder, "all"));
            Assert.Equal(104, File.ReadAllLines(Path.Combine(App.DataFolder, "corsair-keyboard.txt")).Count(line => line.StartsWith("led ")));

            // The same layout index again returns false and leaves the file unchanged; only a
            // different index, as on the next line, is sent.
            Assert.False(keyboard.SetLayoutColor(0, Color.Blue));
            Assert.Equal("#FF0000FF", KeyboardLine(App.DataFolder, "all"));
            Assert.True(keyboard.SetLayoutColor(1, Color.Blue));

            // The SDK ends the session, as when its service stops: the keyboard is no longer
            // connected, and Connect connects it again. Called in a lambda, which Mono compiles
            // (and binds to the SDK) only now that the SDK file exists.
            App.Run(() => global::App_Code.Corsair.CorsairLib.CorsairApi.CorsairDisconnect());
            Assert.False(keyboard.isConnected());
            using (var connected = new ManualResetEventSlim())
            {
                keyboard.Connect(connected.Set);
                Assert.True(connected.Wait(8000));
            }
            // After reconnecting, the first colour is sent again.
            Assert.True(keyboard.SetLayoutColor(0, Color.Lime));
            Assert.Equal("#00FF00FF", KeyboardLine(App.DataFolder, "all"));
            Assert.True(keyboard.Disconnect());
            // Turns support off again in the shared program's saved settings.
            App.Change(settings => settings.isCorsairSupport = false);
        }
    }
}
