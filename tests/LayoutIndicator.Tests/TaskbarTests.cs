/*
 * Checks how the taskbar is painted for the current layout. The means are a colour form laid over
 * the taskbar, an accent colour written per window when Aero is on, and a taskbar alpha taken from
 * the transparency setting. Tests switch layouts by setting the caps state and change settings
 * through App.Change. They read back either the form returned by Band or values the program writes
 * into the state store, such as accent.<handle> and taskbar_alpha.
 */
using System;
using System.Drawing;
using Xunit;

using LayoutIndicator.App_Code.Helpers;
using LayoutIndicator.Common;
using LayoutIndicator.Forms;

namespace LayoutIndicator.Tests
{
    /// <summary>
    /// Taskbar colouring: the colour form behind the taskbar, the Aero accent colour and the
    /// taskbar's transparency, as the Windows stand-in records them.
    /// </summary>
    [Collection("Program")]
    public class TaskbarTests
    {
        const string Taskbar = "0x10030";
        /// <summary>
        /// The expected taskbar rectangle spans the full 1280 width and is 40 high, from y 984 to
        /// 1024.
        /// </summary>
        static readonly Rectangle TaskbarBounds = new Rectangle(0, 984, 1280, 40);

        /// <summary>
        /// Returns null until the program has created a colour form, which is why callers test
        /// Band()?.Visible == true.
        /// </summary>
        static ColorForm Band() => MainForm.taskbarColorFormList.Count > 0 ? MainForm.taskbarColorFormList[0] : null;
        /// <summary>
        /// Colours are compared as ARGB integers because Color equality also compares names, so a
        /// named colour differs from its ARGB twin.
        /// </summary>
        static int LayoutColor(uint index) => MainForm.EnsureLayoutSettingsStorage().PrimaryColorByIndex(index).ToArgb();

        static string Accent(Color color)
        {
            // Builds the expected accent value with the bytes in ABGR order. For A=FF, R=12, G=34,
            // B=56 it gives 2,0xff563412.
            return $"2,0x{(color.A << 24) | (color.B << 16) | (color.G << 8) | color.R:x8}";
        }

        [Fact]
        public void ColourForm_CoversTheTaskbarInTheLayoutColour_AndHidesWhenPaintingIsOff()
        {
            App.StartWithCaps();
            Assert.True(App.WaitFor(() => Band()?.Visible == true && Band().BackColor.ToArgb() == LayoutColor(0)));
            Assert.Equal(TaskbarBounds, App.Run(() => Band().Bounds));

            App.SetState("caps", "1");
            Assert.True(App.WaitFor(() => Band().BackColor.ToArgb() == LayoutColor(1) && Band().Visible));

            App.Change(settings => settings.isPaintTaskbar = false);
            // The form is read at once without waiting, so hiding must already be done when
            // App.Change returns.
            Assert.False(App.Run(() => Band().Visible));
            App.Change(settings => settings.isPaintTaskbar = true);
            Assert.True(App.WaitFor(() => Band().Visible));
        }

        [Fact]
        public void BackingForm_IsPlacedUnderTheDesktopView_AtTheTaskbarRectangle()
        {
            App.StartWithCaps();
            Assert.True(App.WaitFor(() => Band()?.Visible == true));
            App.Run(() =>
            {
                IntPtr handle = Band().Handle;
                Assert.Equal(new IntPtr(0x10020), NativeMethods.GetParent(handle));
                // RECT holds edges rather than a size, hence Rectangle.FromLTRB.
                NativeMethods.GetWindowRect(handle, out NativeMethods.RECT rect);
                Assert.Equal(TaskbarBounds, Rectangle.FromLTRB(rect.Left, rect.Top, rect.Right, rect.Bottom));
            });
        }

        [Fact]
        public void Aero_SetsTheAccentColourAsAbgr_AndClearsOnlyWhatItPainted()
        {
            App.StartWithCaps(settings => settings.isUseAero = true);
            Color colour0 = Color.FromArgb(App.Run(() => LayoutColor(0)));
            Assert.True(App.WaitFor(() => App.StateValue("accent." + Taskbar) == Accent(colour0)));
            // While Aero paints the accent, the colour form stays hidden.
            Assert.False(App.Run(() => Band()?.Visible == true));

            App.SetState("caps", "1");
            Color colour1 = Color.FromArgb(App.Run(() => LayoutColor(1)));
            Assert.True(App.WaitFor(() => App.StateValue("accent." + Taskbar) == Accent(colour1)));

            App.Change(settings => settings.isPaintTaskbar = false);
            // Turning painting off resets the accent value to state 0 with colour zero.
            Assert.True(App.WaitFor(() => App.StateValue("accent." + Taskbar) == "0,0x00000000"));

            // Nothing is painted any more, so a second clear touches no window.
            App.SetState("accent." + Taskbar, "untouched");
            App.Run(() => TaskbarIndicator.turnOffAero());
            // WaitFor is expected to time out after 1000 ms and return false, because no accent
            // write follows the second clear.
            Assert.False(App.WaitFor(() => App.StateValue("accent." + Taskbar) != "untouched", 1000));
        }

        [Fact]
        public void Aero_WithoutComposition_FallsBackToTheColourForm()
        {
            // With composition reported off, Aero falls back to the colour form and the accent key
            // is never written, so StateValue returns null.
            App.Start("caps=0", "dwm_composition=0");
            App.Change(settings => settings.isUseAero = true);
            Assert.True(App.WaitFor(() => Band()?.Visible == true && Band().BackColor.ToArgb() == LayoutColor(0)));
            Assert.Null(App.StateValue("accent." + Taskbar));
        }

        [Fact]
        public void Transparency_ReachesTheTaskbarAsItsAlpha_AndTheOldOneComesBack()
        {
            App.StartWithCaps(settings => settings.taskbarTrancparency = 40);
            // A transparency of 40 shows as alpha 153, which equals 255 × 60 / 100. It is read
            // without waiting, and ReturnOldTransparency must restore 255 just as directly.
            Assert.Equal("153", App.StateValue("taskbar_alpha"));

            App.Run(() => TaskbarIndicator.ReturnOldTransparency());
            Assert.Equal("255", App.StateValue("taskbar_alpha"));
        }

        [Fact]
        public void LayoutWithoutIndicator_TurnsTheColouringOff()
        {
            App.StartWithCaps(settings => settings.isUseAero = true);
            Assert.True(App.WaitFor(() => App.StateValue("accent." + Taskbar)?.StartsWith("2,") == true));

            // Layout 1 is marked as having no indicator before the switch to it, so the switch
            // clears the accent. Once Aero is turned off as well, the colour form must stay hidden
            // too.
            App.Change(settings => MainForm.EnsureLayoutSettingsStorage().GetByIndex(1).isNoIndicator = true);
            App.SetState("caps", "1");
            Assert.True(App.WaitFor(() => App.StateValue("accent." + Taskbar) == "0,0x00000000"));

            App.Change(settings => settings.isUseAero = false);
            Assert.False(App.Run(() => Band()?.Visible == true));
        }
    }
}
