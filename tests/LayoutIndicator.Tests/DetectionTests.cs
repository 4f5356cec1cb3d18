/*
 * Checks how the program finds the current layout and shows it: on each timer tick, on key release
 * or on a change of foreground window, by the state of Caps, Num or Scroll Lock, as a colour or a
 * flag in the tray, and how excluded processes and full-screen windows stop the indicator. Most
 * tests start the program through App, change settings, then alter key or window state with
 * App.SetState and poll with App.WaitFor until the tray icon or a form shows the expected result.
 * The helpers at the top compare the tray's corner pixel with the colour stored for a layout
 * index. The remaining tests call MainForm and IndicatorBlocker members directly and need no
 * started program.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

using LayoutIndicator.App_Code.Helpers;
using LayoutIndicator.Forms;
using LayoutIndicator.Properties;

namespace LayoutIndicator.Tests
{
    /// <summary>
    /// Layout detection and the tray icon: the layout the program finds, how it checks, and
    /// what blocks indication.
    /// </summary>
    [Collection("Program")]
    public class DetectionTests
    {
        /// <summary>
        /// Reads the top-left pixel of the tray bitmap, so the whole icon is taken to carry the
        /// layout's primary colour there.
        /// </summary>
        static int TrayColor() => SystrayIcon.IconBitmap.GetPixel(0, 0).ToArgb();
        static int LayoutColor(uint index) => MainForm.EnsureLayoutSettingsStorage().PrimaryColorByIndex(index).ToArgb();
        /// <summary>
        /// Both the index and the painted pixel must match, so a wait on this passes only once the
        /// icon has been redrawn, not merely when the index has changed.
        /// </summary>
        static bool Shows(uint index) => MainForm.currentLayoutIndex == index && TrayColor() == LayoutColor(index);
        /// <summary>
        /// Returns null until a pointer window exists, which is why callers use ?. before the first
        /// one appears.
        /// </summary>
        static ColorForm PointerForm() => Application.OpenForms.OfType<ColorForm>().FirstOrDefault(form => form.settings.isMouseForm);

        /// <summary>
        /// Each Fact runs independently; the Collection attribute above puts this class in the
        /// xUnit collection shared with the other program tests, so none of them run at the same
        /// time.
        /// </summary>
        [Fact]
        public void TrayIcon_ShowsLayoutColour_AndFollowsCapsAtTheNextTimerTick()
        {
            App.StartWithCaps();
            Assert.True(App.WaitFor(() => Shows(0)));
            // The two layouts must differ in colour, or the pixel check inside Shows could not
            // tell layout 0 from layout 1.
            Assert.NotEqual(App.Run(() => LayoutColor(0)), App.Run(() => LayoutColor(1)));

            // Caps on maps to layout 1 under the Caps rule that StartWithCaps sets up; the timer
            // is the only thing that notices the change here.
            App.SetState("caps", "1");
            Assert.True(App.WaitFor(() => Shows(1)));
            App.SetState("caps", "0");
            Assert.True(App.WaitFor(() => Shows(0)));
        }

        [Fact]
        public void KeyUpMode_ChecksOnlyWhenAKeyGoesUp()
        {
            App.StartWithCaps(settings =>
            {
                settings.isCheckByTimer = false;
                settings.isCheckByKeyUp = true;
            });
            Assert.True(App.WaitFor(() => Shows(0)));

            App.SetState("caps", "1");
            // With the timer off, a second with no key event must pass without the change being
            // seen; a true result would mean something other than key release triggered the check.
            Assert.False(App.WaitFor(() => Shows(1), 1000));
            // Key code 65 is an ordinary key; only its release should make the program re-read the
            // state.
            App.Keys("down 65", "up 65");
            Assert.True(App.WaitFor(() => Shows(1)));

            // Caps Lock itself: the key toggles Caps and its release checks.
            App.Keys("down 20", "up 20");
            // Caps was set to 1 above, so pressing Caps toggles it to 0 and the release check
            // lands back on layout 0.
            Assert.True(App.WaitFor(() => Shows(0)));
            Assert.Equal("0", App.StateValue("caps"));
        }

        [Fact]
        public void EventsMode_ChecksWhenTheForegroundWindowChanges()
        {
            // The extra arguments seed the starting state: Caps off and a foreground process id
            // that is not this one.
            App.StartWithCaps(settings =>
            {
                settings.isCheckByTimer = false;
                settings.isCheckByEvents = true;
            }, "caps=0", "foreground_pid=1");
            Assert.True(App.WaitFor(() => Shows(0)));

            App.SetState("caps", "1");
            // On events mode a bare Caps change is not followed, so layout 1 must not appear
            // within a second.
            Assert.False(App.WaitFor(() => Shows(1), 1000));
            // Making this test process the foreground one is a foreground change, which triggers
            // the pending check.
            App.SetState("foreground_pid", Process.GetCurrentProcess().Id.ToString());
            Assert.True(App.WaitFor(() => Shows(1)));
        }

        [Fact]
        public void FlagMode_ShowsTheChosenFlag_OrTheCodeBadge()
        {
            App.StartWithCaps(settings =>
            {
                settings.isShowFlags = true;
                // Only layout 0 gets a flag; layout 1 is left without one so the badge path can be
                // checked below.
                MainForm.EnsureLayoutSettingsStorage().GetByIndex(0).flagCode = "RU";
            });
            // Pixel (3,3) lies inside the picture, away from the corner used by TrayColor.
            Func<Color> trayPixel = () => SystemTrayMenu.systrayIcon.Icon.ToBitmap().GetPixel(3, 3);
            // The expected pixel is taken from the same embedded flag resource the program draws
            // from, so no colour is hard-coded.
            Color flagColour = App.Run(() => ((Bitmap)Flags.ResourceManager.GetObject("RU")).GetPixel(3, 3));
            Assert.True(App.WaitFor(() => trayPixel().ToArgb() == flagColour.ToArgb()));

            // Layout 1 has no flag of its own: the badge with the language code shows.
            App.SetState("caps", "1");
            // The badge drawn for a layout without a flag is expected to have this colour at pixel
            // (3,3).
            Assert.True(App.WaitFor(() => trayPixel().ToArgb() == Color.FromArgb(24, 35, 52).ToArgb()));
        }

        [Fact]
        public void ExcludedProcessAndFullScreen_BlockIndication_UntilTheyGo()
        {
            // A real child process named sleep gives the exclusion list a live process id to
            // match; 60 seconds outlasts the test.
            using (Process excluded = Process.Start(new ProcessStartInfo("sleep", "60") { UseShellExecute = false }))
            {
                try
                {
                    App.Start("foreground_pid=" + Process.GetCurrentProcess().Id);
                    App.Change(settings =>
                    {
                        settings.exclusionsList = new StringCollection { "sleep" };
                        settings.isOffInFullScreen = true;
                    });
                    // The pointer window must first be visible so each block below is seen as a
                    // change from shown to hidden.
                    Assert.True(App.WaitFor(() => PointerForm()?.Visible == true));

                    App.SetState("foreground_pid", excluded.Id.ToString());
                    // Switching the foreground to the excluded process must set the exclude-list
                    // reason and hide the window.
                    Assert.True(App.WaitFor(() => IndicatorBlocker.isByExcludeList && !PointerForm().Visible));
                    App.SetState("foreground_pid", Process.GetCurrentProcess().Id.ToString());
                    // Returning the foreground to this process clears every reason, which
                    // IsBlocked reports, and the window returns.
                    Assert.True(App.WaitFor(() => !IndicatorBlocker.IsBlocked && PointerForm().Visible));

                    // A window rectangle equal to the 1280x1024 screen counts as full screen while
                    // isOffInFullScreen is on.
                    App.SetState("foreground_rect", "0,0,1280,1024");
                    Assert.True(App.WaitFor(() => IndicatorBlocker.isByFullScreen && !PointerForm().Visible));
                    // A window smaller than the screen releases the full-screen block.
                    App.SetState("foreground_rect", "100,100,800,600");
                    Assert.True(App.WaitFor(() => !IndicatorBlocker.IsBlocked && PointerForm().Visible));
                }
                finally
                {
                    // Killing in finally stops the child even when an assertion above throws.
                    excluded.Kill();
                }
            }
        }

        [Fact]
        public void SwitchCommand_RunsWhenTheLayoutChangesToIt()
        {
            string output = Path.Combine(App.Folder, "switched.txt");
            App.StartWithCaps(settings =>
            {
                // The command appends to a file in the test folder, so its running can be detected
                // from outside the program.
                MainForm.EnsureLayoutSettingsStorage().GetByIndex(1).switchCommand = $"sh -c \"echo switched >> '{output}'\"";
            });
            Assert.True(App.WaitFor(() => Shows(0)));
            // Nothing may run while layout 0 is shown: the command belongs to layout 1 only.
            Assert.False(File.Exists(output));

            App.SetState("caps", "1");
            Assert.True(App.WaitFor(() => File.Exists(output)));
            // Trim drops the newline echo writes; a single line also shows the command ran once,
            // as each run appends a line.
            Assert.Equal("switched", File.ReadAllText(output).Trim());
        }

        /// <summary>
        /// Rows are chosen key, starting state, expected index: the chosen key on means 1, off
        /// means 0, a state change of another key is ignored, and with no key chosen the result is
        /// -1.
        /// </summary>
        [Theory]
        [InlineData("caps", "caps=1", 1)]
        [InlineData("caps", "num=1", 0)]
        [InlineData("num", "num=1", 1)]
        [InlineData("scroll", "scroll=0", 0)]
        [InlineData("scroll", "scroll=1", 1)]
        [InlineData("none", "caps=1", -1)]
        public void KeyStateMode_ChosenKeyOnIsLayoutOne(string key, string state, int expected)
        {
            App.Start(state);
            App.Change(settings =>
            {
                // Exactly one flag is set for caps, num or scroll; "none" clears all three.
                settings.isByCapsState = key == "caps";
                settings.isByNumState = key == "num";
                settings.isByScrollState = key == "scroll";
            });
            Assert.Equal(expected, App.Run(() => MainForm.GetLayoutIndexByKeyState()));
        }

        /// <summary>
        /// Needs no running program: IsExcluded is called directly on a hand-made list.
        /// </summary>
        [Fact]
        public void ExclusionList_MatchesNameOrPath_IgnoringCaseAndExe()
        {
            var list = new StringCollection { "Notepad.exe", "/usr/bin/gedit" };
            Assert.True(MainForm.IsExcluded("notepad", list));
            Assert.True(MainForm.IsExcluded("NOTEPAD.EXE", list));
            Assert.True(MainForm.IsExcluded("/usr/bin/gedit", list));
            // A path entry matches only the full path, not the bare name.
            Assert.False(MainForm.IsExcluded("gedit", list));
            // A longer name that starts with an entry is not a match.
            Assert.False(MainForm.IsExcluded("notepad2", list));
            Assert.False(MainForm.IsExcluded("", list));
        }

        [Fact]
        public void FullScreen_IsAWindowCoveringItsWholeScreen()
        {
            // The screen rectangle covering itself is the simplest full-screen case.
            var screen = new Rectangle(0, 0, 1280, 1024);
            Assert.True(MainForm.IsFullScreen(screen, screen));
            // A window reaching 8 pixels past every edge, as a maximised frame can, still covers
            // the whole screen.
            Assert.True(MainForm.IsFullScreen(new Rectangle(-8, -8, 1296, 1040), screen));
            // 40 pixels short at the bottom, so the window no longer covers the screen.
            Assert.False(MainForm.IsFullScreen(new Rectangle(0, 0, 1280, 984), screen));
        }

        /// <summary>
        /// The reasons are static fields set directly; the test clears each one again so later
        /// tests start unblocked.
        /// </summary>
        [Fact]
        public void Blocker_EachReasonBlocksAlone_AndClearingOneKeepsTheOthers()
        {
            IndicatorBlocker.isByExcludeList = true;
            IndicatorBlocker.isBySystemKeyDown = true;
            Assert.True(IndicatorBlocker.IsBlocked);
            IndicatorBlocker.isByExcludeList = false;
            Assert.True(IndicatorBlocker.IsBlocked);
            // The system-key reason alone blocks, but is neither of the full-screen or
            // exclude-list reasons.
            Assert.False(IndicatorBlocker.IsByFullscreenOrExcludeList);
            IndicatorBlocker.isBySystemKeyDown = false;
            Assert.False(IndicatorBlocker.IsBlocked);
        }

        [Fact]
        public void LayoutColours_SurviveTheXmlRoundTrip()
        {
            App.Start();
            // Alpha 128 checks that transparency, not only RGB, survives the save.
            Color colour = Color.FromArgb(128, 10, 200, 30);
            App.Run(() =>
            {
                var storage = MainForm.EnsureLayoutSettingsStorage();
                storage.GetByIndex(1).primaryColor = colour;
                // A named colour checks the second colour field and a colour given by name rather
                // than by components.
                storage.GetByIndex(1).flyTextColor = Color.Gold;
                storage.saveToSettings();
                // A new storage is constructed after the save, before both values are read back
                // through EnsureLayoutSettingsStorage.
                new LayoutSettingsStorage();
            });
            Assert.Equal(colour.ToArgb(), App.Run(() => MainForm.EnsureLayoutSettingsStorage().GetByIndex(1).primaryColor.ToArgb()));
            Assert.Equal(Color.Gold.ToArgb(), App.Run(() => MainForm.EnsureLayoutSettingsStorage().GetByIndex(1).flyTextColor.ToArgb()));
        }
    }
}
