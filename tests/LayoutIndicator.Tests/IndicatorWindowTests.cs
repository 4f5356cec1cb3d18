/*
 * Checks the three kinds of indicator window (at the mouse pointer, beside the text caret, and on
 * the screen edge as a frame or a label) along with clicks on them. Tests start the program with
 * App, set offsets and options, then wait until the ColorForm of each kind is visible at the
 * expected place with the expected colour and text. The helpers find a live ColorForm by its
 * settings flags and press it through the protected OnMouseDown. Several tests call the pure
 * position and timing methods of ScreenIndicator and MouseIndicator directly with worked numbers.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

using LayoutIndicator.App_Code.Helpers;
using LayoutIndicator.Forms;
using LayoutIndicator.Helpers;

namespace LayoutIndicator.Tests
{
    /// <summary>
    /// The windows at the mouse pointer, at the text caret and on the screen, and clicks on them.
    /// </summary>
    [Collection("Program")]
    public class IndicatorWindowTests
    {
        /// <summary>
        /// Disposed forms are skipped, so a window the program has replaced is never picked up.
        /// </summary>
        static ColorForm Form(Func<ColorForm, bool> kind) => Application.OpenForms.OfType<ColorForm>().FirstOrDefault(form => !form.IsDisposed && kind(form));
        static ColorForm Pointer() => Form(form => form.settings.isMouseForm);
        static ColorForm Caret() => Form(form => form.settings.isCaretForm);
        static string LabelText(ColorForm form) => form.Controls["flyLabel"].Text;
        static int LayoutColor(uint index) => MainForm.EnsureLayoutSettingsStorage().PrimaryColorByIndex(index).ToArgb();

        /// <summary>
        /// Calls the protected Control.OnMouseDown through reflection, which raises MouseDown on
        /// the form as a press would, without moving the real pointer.
        /// </summary>
        static void Click(ColorForm form, MouseButtons button)
        {
            typeof(Control).GetMethod("OnMouseDown", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(form, new object[] { new MouseEventArgs(button, 1, 1, 1, 0) });
        }

        [Fact]
        public void PointerWindow_FollowsThePointer_ShowsTheLayout_AndHidesWhenThePointerRests()
        {
            App.StartWithCaps(settings =>
            {
                settings.cursorFormXOffset = 10;
                settings.cursorFormYOffset = 20;
                // A one-second auto-hide lets the test see the window vanish while the pointer
                // rests.
                settings.cursorAutoHideSeconds = 1;
            });
            App.Run(() => Cursor.Position = new Point(400, 300));
            // The pointer at 400,300 plus the offsets 10 and 20 puts the window at 410,320.
            Assert.True(App.WaitFor(() => Pointer()?.Visible == true && Pointer().Location == new Point(410, 320)));
            Assert.Equal(App.Run(() => LayoutColor(0)), App.Run(() => Pointer().BackColor.ToArgb()));
            Assert.Equal("IV", App.Run(() => LabelText(Pointer())));

            App.SetState("caps", "1");
            // Turning Caps on changes both the colour and the label text to layout 1's.
            Assert.True(App.WaitFor(() => Pointer().BackColor.ToArgb() == LayoutColor(1) && LabelText(Pointer()) == "FA"));

            // Up to three seconds are allowed for the one-second auto-hide to take effect.
            Assert.True(App.WaitFor(() => !Pointer().Visible, 3000));
            App.Run(() => Cursor.Position = new Point(500, 350));
            // Moving the pointer shows the window again at the new position plus the same offsets:
            // 510,370.
            Assert.True(App.WaitFor(() => Pointer().Visible && Pointer().Location == new Point(510, 370)));

            App.Change(settings => settings.isShowFlags = true);
            // With flags on, the picture replaces the text label, which is hidden.
            Assert.True(App.WaitFor(() => Pointer().IsPictureReady && !Pointer().Controls["flyLabel"].Visible));
        }

        [Fact]
        public void CaretWindow_SitsBesideTheCaret_AndGoesWithIt()
        {
            App.Start("caret=300,200,2,16");
            App.Change(settings =>
            {
                settings.caretFormXOffset = 4;
                settings.caretFormYOffset = -10;
            });
            // 306,190 matches 300 plus 2 plus the 4 offset, and 200 plus the -10 offset.
            Assert.True(App.WaitFor(() => Caret()?.Visible == true && Caret().Location == new Point(306, 190)));

            // With no caret the caret window hides; a new caret brings it back at 50+2+4, 60-10.
            App.SetState("caret", "none");
            Assert.True(App.WaitFor(() => !Caret().Visible));
            App.SetState("caret", "50,60,2,16");
            Assert.True(App.WaitFor(() => Caret().Visible && Caret().Location == new Point(56, 50)));
        }

        [Fact]
        public void ScreenFrame_ShowsOnTheChosenSides_AndTheLabelAtItsPercentPlace()
        {
            App.Start();
            App.Change(settings =>
            {
                settings.isShowFly = true;
                settings.isScreenLabel = false;
                settings.isScreenRect = true;
                settings.isScreenRectRight = false;
                settings.isScreenRectBottom = false;
                settings.flySize = 20;
            });
            // Single also asserts that exactly one screen window exists for the frame-only
            // settings.
            ColorForm frame = App.Run(() => MainForm.screenLableColorFormList.Single());
            Assert.True(App.Run(() => frame.IsScreenFrame && frame.Visible));
            // On the 1280x1024 screen, with the right and bottom sides not chosen, the frame
            // reaches the 20-pixel flySize past them: 1300 by 1044.
            Assert.Equal(new Rectangle(0, 0, 1300, 1044), App.Run(() => frame.Bounds));
            Assert.Equal(App.Run(() => LayoutColor(0)), App.Run(() => frame.BackColor.ToArgb()));

            App.Change(settings =>
            {
                settings.isScreenLabel = true;
                settings.screenLabelXOffset = 100;
                settings.screenLabelYOffset = 0;
            });
            // Switching to a label replaces the frame, so the list still holds exactly one form,
            // now the label.
            ColorForm label = App.Run(() => MainForm.screenLableColorFormList.Single());
            Assert.True(App.Run(() => label.IsScreenLabel && label.Visible && label.ScreenLabelText == "IV"));
            // X offset 100% puts the label against the right edge, 1280 minus its width; Y offset
            // 0% puts it at the top.
            Assert.Equal(new Point(1280 - label.Width, 0), App.Run(() => label.Location));

            // With the Caps rule the name is in lower case while Caps is off, upper case while on.
            App.Change(settings => settings.isChangeLabelOnCaps = true);
            Assert.Equal("iv", App.Run(() => label.ScreenLabelText));
            App.SetState("caps", "1");
            Assert.True(App.WaitFor(() => label.ScreenLabelText == "IV"));
        }

        [Fact]
        public void LeftClick_SwitchesToTheNextLayout_OrRunsItsCommandWhenOneIsOn()
        {
            string output = Path.Combine(App.Folder, "clicked.txt");
            App.Start("layout=0x4190419");
            // A click just after the caret window moved is taken for an accident.
            Assert.True(App.WaitFor(() => Pointer()?.Visible == true && !CaretIndicator.IsMoved()));

            // With no click command active, a left click asks for the next layout, which the
            // program records in the requested_layout state.
            App.Run(() => Click(Pointer(), MouseButtons.Left));
            Assert.Equal("0x0", App.StateValue("requested_layout"));

            App.State("layout=0");
            App.Change(settings =>
            {
                settings.clickCommandLeft = $"sh -c \"echo left >> '{output}'\"";
                settings.isClickCommandLeftActive = true;
            });
            App.Run(() => Click(Pointer(), MouseButtons.Left));
            Assert.True(App.WaitFor(() => File.Exists(output)));
            // An active click command runs instead of a layout request, so no request is recorded.
            Assert.Null(App.StateValue("requested_layout"));
        }

        /// <summary>
        /// Rows are percent offsets and expected positions for a 100x50 label on the 1280x1024
        /// screen; room left is 1180 across and 974 down.
        /// </summary>
        [Theory]
        [InlineData(50, 50, 590, 487)]
        [InlineData(0, 100, 0, 974)]
        [InlineData(150, -20, 1180, 0)]
        public void ScreenLabel_PlacedAtPercentsOfTheRoomLeft_Clamped(int x, int y, int expectedX, int expectedY)
        {
            App.Start();
            App.Change(settings =>
            {
                settings.screenLabelXOffset = x;
                settings.screenLabelYOffset = y;
            });
            Assert.Equal(new Point(expectedX, expectedY), App.Run(() => ScreenIndicator.GetScreenLabelPosition(SystemHelper.ScreenList()[0], 100, 50)));
        }

        [Fact]
        public void FrameBounds_WidenPastTheSidesNotChosen()
        {
            var screen = new Rectangle(0, 0, 1280, 1024);
            Assert.Equal(screen, ScreenIndicator.GetFrameBounds(screen, 10, true, true, true, true));
            // With the last two flags false, the expected rectangle reaches 10 past the left and
            // bottom edges while the top and right stay on the screen.
            Assert.Equal(Rectangle.FromLTRB(-10, 0, 1280, 1034), ScreenIndicator.GetFrameBounds(screen, 10, true, true, false, false));
        }

        [Fact]
        public void AutoHide_IsDueAfterItsSeconds_AndNeverForMinusOne()
        {
            DateTime last = new DateTime(2026, 1, 1, 12, 0, 0);
            // Three seconds are due at exactly 3 seconds, not at 2.9, so the comparison is
            // inclusive.
            Assert.False(MouseIndicator.IsAutoHideDue(3, last, last.AddSeconds(2.9)));
            Assert.True(MouseIndicator.IsAutoHideDue(3, last, last.AddSeconds(3)));
            // -1 means never: even a day later auto-hide is not due.
            Assert.False(MouseIndicator.IsAutoHideDue(-1, last, last.AddDays(1)));
        }

        [Fact]
        public void PointerLabel_ShowsKeyStates_AndOnlyThemWithoutTheLayoutName()
        {
            App.Start("caps=1", "num=1");
            App.Change(settings =>
            {
                settings.isShowMPKeyboardState = true;
                settings.isShowMPNum = true;
            });
            // The wait's result is not asserted; the Equal below does it so a failure reports the
            // text actually shown.
            App.WaitFor(() => Pointer() != null && LabelText(Pointer()) == "IV|caps|num");
            Assert.Equal("IV|caps|num", App.Run(() => LabelText(Pointer())));

            App.Change(settings => settings.isShowMPLabel = false);
            // Without the layout name only the key-state parts remain, joined with the same
            // separator.
            App.WaitFor(() => LabelText(Pointer()) == "caps|num");
            Assert.Equal("caps|num", App.Run(() => LabelText(Pointer())));

            App.State("caps=0", "num=0");
            // With both keys off and no name there is nothing to show: the label hides and the
            // window shrinks to 12 pixels wide.
            App.WaitFor(() => !Pointer().Controls["flyLabel"].Visible && Pointer().Width == 12);
            // Both values go into one string so one assertion reports them together.
            Assert.Equal("False 12", App.Run(() => Pointer().Controls["flyLabel"].Visible + " " + Pointer().Width));
        }
    }
}
