using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

using LayoutIndicator.App_Code.Common;
using LayoutIndicator.Common;
using LayoutIndicator.Forms;
using LayoutIndicator.Helpers;
using LayoutIndicator.Properties;

namespace LayoutIndicator.App_Code.Helpers
{
    /// <summary>
    /// The indicator on every screen: a label with the layout's name, or a frame along the chosen
    /// screen sides, in the layout's colour. One form per screen, in MainForm.screenLableColorFormList.
    /// </summary>
    public static class ScreenIndicator
    {
        public static readonly IndicatorState State = new IndicatorState();
        static readonly Action<string> log = text => MainForm.Log(text, nameof(ScreenIndicator));

        /// <summary>
        /// The Caps state the label was drawn with, for isChangeLabelOnCaps.
        /// </summary>
        static bool? labelCapsState;

        public static int NormalizeScreenLabelPercent(int percent)
        {
            return Math.Max(0, Math.Min(100, percent));
        }

        /// <summary>
        /// The label's top-left corner: screenLabelXOffset and screenLabelYOffset are percents of
        /// the room the label leaves on the screen, so 0 puts it at the left (top) edge and 100 at
        /// the right (bottom) edge.
        /// </summary>
        public static Point GetScreenLabelPosition(Screen screen, int width, int height)
        {
            Rectangle bounds = screen.Bounds;
            int xPercent = NormalizeScreenLabelPercent(Settings.Default.screenLabelXOffset);
            int yPercent = NormalizeScreenLabelPercent(Settings.Default.screenLabelYOffset);
            return new Point(
                bounds.Left + Math.Max(0, bounds.Width - width) * xPercent / 100,
                bounds.Top + Math.Max(0, bounds.Height - height) * yPercent / 100);
        }

        /// <summary>
        /// The frame form's bounds: the screen, widened by the thickness past every side that is
        /// not chosen, so the frame's ring shows on the chosen sides only.
        /// </summary>
        internal static Rectangle GetFrameBounds(Rectangle screen, int thickness, bool top, bool right, bool bottom, bool left)
        {
            return Rectangle.FromLTRB(
                screen.Left - (left ? 0 : thickness),
                screen.Top - (top ? 0 : thickness),
                screen.Right + (right ? 0 : thickness),
                screen.Bottom + (bottom ? 0 : thickness));
        }

        /// <summary>
        /// The label text: the layout's short name, in upper case while Caps is on and in lower
        /// case while it is off when isChangeLabelOnCaps is set.
        /// </summary>
        internal static string GetLabelText(uint layoutIndex, bool capsState)
        {
            string text = MainForm.GetLayoutNameByIndex(layoutIndex);
            if (!Settings.Default.isChangeLabelOnCaps)
                return text;
            return capsState ? text.ToUpper() : text.ToLower();
        }

        public static void SetLayoutView(uint layoutIndex)
        {
            bool isLabel = Settings.Default.isScreenLabel;
            bool isFrame = Settings.Default.isScreenRect && !isLabel;
            if (!Settings.Default.isShowFly || !(isLabel || isFrame) || IndicationManager.IsDisabledForLayout(layoutIndex))
            {
                Hide();
                return;
            }

            bool capsState = NativeMethods.CapsState();
            if (State.IsLayoutShowed(layoutIndex) && (!isLabel || !Settings.Default.isChangeLabelOnCaps || labelCapsState == capsState))
                return;

            List<Screen> screens = SystemHelper.ScreenList();
            EnsureForms(screens.Count, isLabel);

            Color color = MainForm.EnsureLayoutSettingsStorage().PrimaryColorByIndex(layoutIndex);
            double opacity = 1d - Math.Min(100u, Settings.Default.flyTrancparency) / 100d;
            for (int i = 0; i < screens.Count; i++)
            {
                ColorForm form = MainForm.screenLableColorFormList[i];
                form.Opacity = opacity;
                if (isLabel)
                {
                    form.ScreenLabelText = GetLabelText(layoutIndex, capsState);
                    form.LabelColor = color;
                    RectangleF bounds = form.GetScreenLabelBounds();
                    int width = (int)Math.Ceiling(bounds.Width) + 1;
                    int height = (int)Math.Ceiling(bounds.Height) + 1;
                    Point place = GetScreenLabelPosition(screens[i], width, height);
                    MainForm.setPosition(form, place.X, place.Y, width, height, true);
                }
                else
                {
                    int thickness = (int)Settings.Default.flySize;
                    form.BackColor = color;
                    form.SetFrameThickness(thickness);
                    Rectangle bounds = GetFrameBounds(screens[i].Bounds, thickness,
                        Settings.Default.isScreenRectTop, Settings.Default.isScreenRectRight,
                        Settings.Default.isScreenRectBottom, Settings.Default.isScreenRectLeft);
                    MainForm.setPosition(form, bounds.X, bounds.Y, bounds.Width, bounds.Height, true);
                }
                form.Invalidate();
            }

            labelCapsState = capsState;
            State.ShowedLayoutIndex = (int)layoutIndex;
        }

        /// <summary>
        /// One form per screen of the current kind; forms of the other kind are closed and made
        /// anew.
        /// </summary>
        static void EnsureForms(int screenCount, bool isLabel)
        {
            List<ColorForm> forms = MainForm.screenLableColorFormList;
            if (forms.Count == screenCount && forms.TrueForAll(form => !form.IsDisposed && form.IsScreenLabel == isLabel))
                return;

            Close();
            for (int i = 0; i < screenCount; i++)
            {
                forms.Add(ColorForm.init(new ColorFormCreateSettings
                {
                    isScreenLabelForm = isLabel,
                    isScreenFrameForm = !isLabel,
                    isTransparencyForClick = true,
                    isHideForAltTab = true,
                    isNoGetFocus = true,
                    isEnable = false
                }));
            }
            log($"Создали формы экранного индикатора: {screenCount}, надпись: {isLabel}");
        }

        public static void Hide()
        {
            foreach (ColorForm form in MainForm.screenLableColorFormList)
                form.Hide();
            State.Reset();
        }

        public static void Close()
        {
            foreach (ColorForm form in MainForm.screenLableColorFormList)
                form.Close();
            MainForm.screenLableColorFormList.Clear();
            State.Reset();
        }
    }
}
