/*
 * Keeps a ColorForm near the mouse pointer, moving it on a 20 ms timer. SetLayoutView hides it
 * when pointer indication is off or the layout is excluded, makes the form when needed, and
 * redraws it only for a new layout. On each tick, Follow moves the window with the pointer, hides
 * it after a set time with no pointer move, and redraws it when Caps, Num or Scroll changes.
 * IsAutoHideDue holds the timing rule that CaretIndicator uses as well.
 */
using System;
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
    /// The small window that follows the mouse pointer and shows the layout's colour, name or flag.
    /// </summary>
    public static class MouseIndicator
    {
        public static readonly IndicatorState State = new IndicatorState();
        static readonly Action<string> log = text => MainForm.Log(text, nameof(MouseIndicator));

        static ColorForm form;
        static Timer followTimer;
        static Point lastPointerPosition;
        static DateTime lastPointerMove = DateTime.Now;
        /// <summary>
        /// Holds the last tick's hide decision, so Hide is called only when the window first
        /// becomes due to hide and not on every tick.
        /// </summary>
        static bool isHiddenByTime;
        /// <summary>
        /// The Caps, Num and Scroll states the window was drawn with.
        /// </summary>
        static int keyStates = -1;

        public static void SetLayoutView(uint layoutIndex)
        {
            if (!Settings.Default.isShowMPFly || IndicationManager.IsDisabledForLayout(layoutIndex))
            {
                Hide();
                return;
            }

            EnsureForm();
            if (!State.IsLayoutShowed(layoutIndex))
            {
                // The key states are stored with the redraw, so the next tick does not redraw a
                // second time for the same states.
                keyStates = KeyStates();
                form.Update(layoutIndex);
                State.ShowedLayoutIndex = (int)layoutIndex;
            }
            // While the window is auto-hidden, a layout switch does not place it; the next pointer
            // move brings it back through Follow.
            if (!isHiddenByTime)
                Place(Cursor.Position);
        }

        public static void Hide()
        {
            form?.Hide();
            State.Reset();
        }

        static void EnsureForm()
        {
            if (form != null && !form.IsDisposed)
                return;

            form = ColorForm.init(new ColorFormCreateSettings
            {
                isMouseForm = true,
                isLabelForm = true,
                isImageForm = true,
                isOnLabelClickEvent = true,
                isHideForAltTab = true,
                isNoGetFocus = true
            });
            // Starting the clock when the form is made allows a full cursorAutoHideSeconds before
            // the first hide.
            lastPointerPosition = Cursor.Position;
            lastPointerMove = DateTime.Now;
            followTimer ??= new Timer { Interval = 20 };
            followTimer.Tick -= Follow;
            followTimer.Tick += Follow;
            followTimer.Start();
            log("Создали окно индикатора у указателя мыши");
        }

        static void Place(Point pointer)
        {
            // Example: with the pointer at (500,300) and offsets 15 and 20, the window goes to
            // (515,320).
            MainForm.setPosition(form, pointer.X + Settings.Default.cursorFormXOffset, pointer.Y + Settings.Default.cursorFormYOffset, form.Width, form.Height, true);
        }

        /// <summary>
        /// Moves the window with the pointer, hides it after cursorAutoHideSeconds without a move
        /// (-1 = never) and shows it again on the next move. A change of the keyboard states
        /// redraws the label that shows them.
        /// </summary>
        static void Follow(object sender, EventArgs e)
        {
            if (form == null || form.IsDisposed || State.ShowedLayoutIndex < 0)
                return;

            Point pointer = Cursor.Position;
            if (pointer != lastPointerPosition)
            {
                lastPointerPosition = pointer;
                lastPointerMove = DateTime.Now;
            }
            bool isHideDue = IsAutoHideDue(Settings.Default.cursorAutoHideSeconds, lastPointerMove, DateTime.Now);
            if (isHideDue && !isHiddenByTime)
                form.Hide();
            // Once the pointer moves, the hide is no longer due, the flag clears, and Place runs
            // again on this same tick.
            isHiddenByTime = isHideDue;

            int states = KeyStates();
            // keyStates starts at -1, which no combination of bits matches, so the first check
            // always redraws.
            if (states != keyStates)
            {
                keyStates = states;
                form.Update((uint)State.ShowedLayoutIndex);
            }

            if (!isHiddenByTime)
                Place(pointer);
        }

        static int KeyStates()
        {
            // Bits: Caps 1, Num 2, Scroll 4. Example: Caps and Scroll on give 5.
            return (NativeMethods.CapsState() ? 1 : 0) | (NativeMethods.NumState() ? 2 : 0) | (NativeMethods.ScrollState() ? 4 : 0);
        }

        /// <summary>
        /// True once seconds have passed since the last activity; -1 (or any negative value)
        /// means never.
        /// </summary>
        internal static bool IsAutoHideDue(int seconds, DateTime lastActivity, DateTime now)
        {
            // Example: with seconds 3, activity 2.5 s ago gives false and activity 3 s ago gives
            // true. With 0 the hide is due at once.
            return seconds >= 0 && (now - lastActivity).TotalSeconds >= seconds;
        }

        public static string GetDiagnostics()
        {
            if (form == null || form.IsDisposed)
                return "form=none; isShowMPFly=" + Settings.Default.isShowMPFly;

            // The first line gives the form's state, and the flag details follow on the next line.
            return $"visible={form.Visible}; bounds={form.Bounds}; opacity={form.Opacity:0.##}; showedLayout={State.ShowedLayoutIndex}; hiddenByTime={isHiddenByTime}\n" +
                   form.GetFlagDiagnostics();
        }
    }
}
