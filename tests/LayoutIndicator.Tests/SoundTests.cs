/*
 * Drives the running program through App and counts sound records in a log inside App.DataFolder
 * to check the switch sound and the typing sound. Each test changes the settings of layout 0
 * through Layout, which fetches them afresh from storage on every call. It then switches the
 * layout or sends keys and compares the record count with a baseline taken first. Counts are
 * compared as differences from that baseline because the log can already hold lines from earlier
 * tests in the same collection.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

using LayoutIndicator.App_Code.Forms;
using LayoutIndicator.Forms;
using LayoutIndicator.Indicators;

namespace LayoutIndicator.Tests
{
    /// <summary>
    /// Sounds on a layout switch and while typing, as the irrKlang stand-in records them.
    /// </summary>
    [Collection("Program")]
    public class SoundTests
    {
        static int Played(string record)
        {
            // A missing log counts as zero. Every line that contains the whole record string
            // counts once, so a sound played at another volume or for another key is not counted.
            string log = Path.Combine(App.DataFolder, "irrklang-played.log");
            return File.Exists(log) ? File.ReadAllLines(log).Count(line => line.Contains(record)) : 0;
        }

        static App_Code.LayoutSettings Layout(uint index) => MainForm.EnsureLayoutSettingsStorage().GetByIndex(index);

        [Fact]
        public void SwitchSound_PlaysTheChosenSoundAtItsVolume_OnASwitchAndFromTheTestButton()
        {
            // The volume setting of 70 appears in the record as the fraction 0.70.
            const string record = "sound=switch:bell volume=0.70 length=150ms";
            App.StartWithCaps(settings =>
            {
                Layout(0).isPlaySoundOnSwitch = true;
                Layout(0).soundSwitchFileKey = "bell";
                Layout(0).switchVolume = 70;
            }, "caps=1");
            // Starting with caps=1 puts the program on layout 1, so the later caps=0 is a switch
            // to layout 0, whose switch sound was just set up.
            Assert.True(App.WaitFor(() => MainForm.currentLayoutIndex == 1));
            int before = Played(record);

            App.SetState("caps", "0");
            App.WaitFor(() => Played(record) == before + 1);
            Assert.Equal(before + 1, Played(record));

            App.Run(() =>
            {
                var form = new LayoutSettingsForm(0);
                form.Show();
                // Private fields are read by reflection, and a renamed field makes GetField return
                // null and the cast fail. Button.PerformClick raises Click only when the button
                // can be selected, which needs it visible, so the tab at index 1 is made current
                // before the click.
                Func<string, object> control = name => typeof(LayoutSettingsForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
                ((TabControl)control("layoutTabControl")).SelectedIndex = 1;
                ((Button)control("testSwitchSoundButton")).PerformClick();
                form.Close();
            });
            App.WaitFor(() => Played(record) == before + 2);

            Assert.Equal(before + 2, Played(record));
        }

        [Fact]
        public void TypingSound_PlaysPerKey_IsOffFromKeyCountPlusTwo_AndBackAfterAPause()
        {
            const string record = "sound=type:tap volume=0.40";
            App.Start();
            App.Change(settings =>
            {
                Layout(0).isPlaySoundOnType = true;
                Layout(0).soundTypeFileKey = "tap";
                Layout(0).typeVolume = 40;
                Layout(0).isOffSoundAfterType = true;
                Layout(0).soundOffTypeCount = 2;
                Layout(0).isOnSoundAfterTime = true;
                Layout(0).soundOnSeconds = 1;
            });
            App.Run(() => SoundIndicator.touchOnSwitchTime());
            int before = Played(record);

            // soundOffTypeCount is 2, yet keys 1 to 3 each add a record and the fourth turns sound
            // off without one. After the one-second pause IsOn comes back and a fifth key plays
            // again, giving before + 4.
            for (int key = 1; key <= 3; key++)
            {
                App.Keys("down 65", "up 65");
                Assert.True(App.WaitFor(() => Played(record) == before + key));
            }
            App.Keys("down 65", "up 65");
            Assert.True(App.WaitFor(() => !SoundIndicator.IsOn));
            Assert.Equal(before + 3, Played(record));

            Assert.True(App.WaitFor(() => SoundIndicator.IsOn, 4000));
            App.Keys("down 65", "up 65");
            Assert.True(App.WaitFor(() => Played(record) == before + 4));
        }

        [Fact]
        public void TypingSound_GoesOffSomeSecondsAfterASwitch()
        {
            App.Start();
            App.Change(settings =>
            {
                Layout(0).isPlaySoundOnType = true;
                Layout(0).isOffSoundAfterTime = true;
                Layout(0).soundOffSeconds = 1;
            });
            App.Run(() => SoundIndicator.touchOnSwitchTime());
            // IsOn must hold right after touchOnSwitchTime and then turn false within 4000 ms,
            // with soundOffSeconds at 1.
            Assert.True(SoundIndicator.IsOn);
            Assert.True(App.WaitFor(() => !SoundIndicator.IsOn, 4000));
        }
    }
}
