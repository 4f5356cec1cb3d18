using System;

namespace LayoutIndicator.App_Code.Common
{
    public static class NativeConstants
    {
        /// <summary>
        /// Window classes of the primary taskbar and of the taskbars on the other monitors.
        /// </summary>
        public static readonly string[] TASKBAR_CLASSES = { "Shell_TrayWnd", "Shell_SecondaryTrayWnd" };

        public static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);
        public static readonly IntPtr HWND_NOTOPMOST = new IntPtr(-2);
    }
}
