using System;
using System.Drawing;

using LayoutIndicator.Common;

namespace LayoutIndicator.App_Code.Common
{
    /// <summary>
    /// A window of another process, known only by its handle.
    /// </summary>
    public class Window
    {
        public IntPtr Handle { get; }

        public Window(IntPtr handle)
        {
            Handle = handle;
        }

        /// <summary>
        /// The window's rectangle in screen coordinates, read anew on each access.
        /// </summary>
        public Rectangle Size
        {
            get
            {
                NativeMethods.GetWindowRect(Handle, out NativeMethods.RECT rect);
                return Rectangle.FromLTRB(rect.Left, rect.Top, rect.Right, rect.Bottom);
            }
        }

        /// <summary>
        /// Makes the window a layered one whose alpha is the given transparency: 0 % is opaque
        /// (alpha 255), 100 % fully transparent (alpha 0).
        /// </summary>
        public void SetTrancparency(int percent)
        {
            percent = Math.Max(0, Math.Min(100, percent));
            int exStyle = NativeMethods.GetWindowLong(Handle, NativeMethods.GWL_EXSTYLE);
            NativeMethods.SetWindowLong(Handle, NativeMethods.GWL_EXSTYLE, exStyle | NativeMethods.WS_EX_LAYERED);
            NativeMethods.SetLayeredWindowAttributes(Handle, 0, (byte)(255 * (100 - percent) / 100), NativeMethods.LWA_ALPHA);
        }
    }
}
