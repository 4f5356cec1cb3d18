/*
 * Keeps a ColorForm beside the text caret of the foreground window and moves it there on a 50 ms
 * timer. SetLayoutView decides whether the window is wanted at all, makes the form when needed and
 * redraws it only for a layout that State does not already show, then places it at once through
 * Follow. Follow reads the caret through GetGUIThreadInfo on each tick and hides the window when
 * there is no caret, when the auto-hide time has run out, or when double-click mode has not yet
 * seen a double click. The static fields carry this state from tick to tick, and IsMoved lets
 * click handling ignore a click that lands just after the window jumped.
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
    /// The small window beside the text caret of the foreground window.
    /// </summary>
    public static class CaretIndicator
    {
        public static readonly IndicatorState State = new IndicatorState();
        static readonly Action<string> log = text => MainForm.Log(text, nameof(CaretIndicator));

        /// <summary>
        /// For this long after the window jumped to a new place, a click on it is taken for an
        /// accident and switches nothing.
        /// </summary>
        const int MoveSettleMs = 300;

        static ColorForm form;
        static Timer caretTimer;
        /// <summary>
        /// Null means no caret was seen on the last tick, so any caret found next counts as a move
        /// and restarts the auto-hide clock.
        /// </summary>
        static Rectangle? lastCaret;
        static DateTime lastCaretMove = DateTime.Now;
        /// <summary>
        /// MinValue keeps IsMoved false until the window first changes place.
        /// </summary>
        static DateTime lastFormMove = DateTime.MinValue;
        static bool isHiddenByTime;
        static bool wasLeftButtonDown;
        /// <summary>
        /// MinValue keeps the very first press from passing as the second click of a double click.
        /// </summary>
        static DateTime lastLeftButtonDown = DateTime.MinValue;
        static bool isShownByDoubleClick;

        public static bool IsNull()
        {
            return form == null || form.IsDisposed;
        }

        /// <summary>
        /// Example: the window jumps at time t, so a click at t+200 ms gives true and a click at
        /// t+300 ms gives false.
        /// </summary>
        public static bool IsMoved()
        {
            return (DateTime.Now - lastFormMove).TotalMilliseconds < MoveSettleMs;
        }

        public static void hide()
        {
            form?.Hide();
            State.Reset();
        }

        public static void SetLayoutView(uint layoutIndex)
        {
            if (!Settings.Default.isShowCaretFly || IndicationManager.IsDisabledForLayout(layoutIndex))
            {
                hide();
                return;
            }

            EnsureForm();
            // The form is redrawn only on a layout change, using the caret window's own
            // transparency and size in place of the pointer window's.
            if (!State.IsLayoutShowed(layoutIndex))
            {
                form.Update(layoutIndex, new IndicatorFormUpdateSettings
                {
                    transparency = Settings.Default.caretFormTransparency,
                    size = Settings.Default.caretSize
                });
                State.ShowedLayoutIndex = (int)layoutIndex;
            }
            // Called at once so the window takes its place without waiting for the next timer
            // tick.
            Follow(null, EventArgs.Empty);
        }

        static void EnsureForm()
        {
            if (!IsNull())
                return;

            form = ColorForm.init(new ColorFormCreateSettings
            {
                isCaretForm = true,
                isLabelForm = true,
                isImageForm = true,
                isOnLabelClickEvent = true,
                isHideForAltTab = true,
                isNoGetFocus = true
            });
            // One timer is reused across form rebuilds; removing Follow before adding it keeps a
            // single subscription when a disposed form is made anew.
            caretTimer ??= new Timer { Interval = 50 };
            caretTimer.Tick -= Follow;
            caretTimer.Tick += Follow;
            caretTimer.Start();
            log("Создали окно индикатора у каретки");
        }

        /// <summary>
        /// The caret rectangle of the foreground window in screen coordinates, or null when that
        /// window shows no caret.
        /// </summary>
        internal static Rectangle? GetCaretRectangle()
        {
            IntPtr window = NativeMethods.GetForegroundWindow();
            if (window == IntPtr.Zero)
                return null;

            var info = new NativeMethods.GUITHREADINFO();
            // GetGUIThreadInfo needs cbSize set to the structure's size before the call.
            info.cbSize = System.Runtime.InteropServices.Marshal.SizeOf(info);
            // GUI thread info is kept per thread, so the thread that owns the foreground window is
            // looked up first.
            uint threadId = NativeMethods.GetWindowThreadProcessId(window, out _);
            if (!NativeMethods.GetGUIThreadInfo(threadId, ref info) || info.hwndCaret == IntPtr.Zero)
                return null;

            // rcCaret is in client coordinates of hwndCaret; only the corner is converted.
            // Example: a caret at (10,20)-(12,38) in a client area at screen (100,200) gives
            // Rectangle(110,220,2,18).
            var topLeft = new NativeMethods.POINT { X = info.rcCaret.Left, Y = info.rcCaret.Top };
            NativeMethods.ClientToScreen(info.hwndCaret, ref topLeft);
            return new Rectangle(topLeft.X, topLeft.Y, info.rcCaret.Right - info.rcCaret.Left, info.rcCaret.Bottom - info.rcCaret.Top);
        }

        /// <summary>
        /// Keeps the window beside the caret; hides it when there is no caret, after
        /// caretAutoHideSeconds without a caret move (-1 = never), and, with
        /// isShowCaretByDoubleClick, until a double click of the left button.
        /// </summary>
        static void Follow(object sender, EventArgs e)
        {
            if (IsNull() || State.ShowedLayoutIndex < 0)
                return;

            Rectangle? caret = GetCaretRectangle();
            if (caret == null)
            {
                lastCaret = null;
                // Losing the caret cancels a double-click show, so the next caret needs a new
                // double click.
                isShownByDoubleClick = false;
                form.Hide();
                return;
            }

            if (caret != lastCaret)
            {
                lastCaret = caret;
                lastCaretMove = DateTime.Now;
            }
            // Example: with caretAutoHideSeconds 5, a caret still for 5 s hides the window, and
            // any caret move brings it back.
            isHiddenByTime = MouseIndicator.IsAutoHideDue(Settings.Default.caretAutoHideSeconds, lastCaretMove, DateTime.Now);

            if (Settings.Default.isShowCaretByDoubleClick)
            {
                bool isLeftButtonDown = (Control.MouseButtons & MouseButtons.Left) != 0;
                // Only the change from up to down counts as a press, since the button is polled on
                // every tick.
                if (isLeftButtonDown && !wasLeftButtonDown)
                {
                    // Example: with DoubleClickTime 500, presses at 0 and 400 ms show the window.
                    // Presses count anywhere on screen, not just on the form.
                    if ((DateTime.Now - lastLeftButtonDown).TotalMilliseconds <= SystemInformation.DoubleClickTime)
                        isShownByDoubleClick = true;
                    lastLeftButtonDown = DateTime.Now;
                }
                wasLeftButtonDown = isLeftButtonDown;
            }

            if (isHiddenByTime || (Settings.Default.isShowCaretByDoubleClick && !isShownByDoubleClick))
            {
                form.Hide();
                return;
            }

            Point place = new Point(caret.Value.Right + Settings.Default.caretFormXOffset, caret.Value.Top + Settings.Default.caretFormYOffset);
            // The time is stamped only when the place really changes, so IsMoved does not fire
            // while the caret stands still.
            if (form.Location != place)
                lastFormMove = DateTime.Now;
            MainForm.setPosition(form, place.X, place.Y, form.Width, form.Height, true);
        }
    }
}
