using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

using LayoutIndicator.Common;

namespace LayoutIndicator.Helpers
{
    /// <summary>
    /// The input languages (keyboard layouts) installed in the system, in the system's order.
    /// </summary>
    public static class SystemLanguage
    {
        /// <summary>
        /// A copy of a layout's name and culture that another thread may keep.
        /// </summary>
        public class LanguageInfo
        {
            public string LayoutName;
            public CultureInfo Culture;
        }

        public static List<InputLanguage> List()
        {
            return InputLanguage.InstalledInputLanguages.Cast<InputLanguage>().ToList();
        }

        public static int Count()
        {
            return InputLanguage.InstalledInputLanguages.Count;
        }

        /// <summary>
        /// One installed layout: the layout list then gets a second, "fake" layout that only the
        /// key-state mode switches to.
        /// </summary>
        public static bool IsMonoLanguage()
        {
            return Count() == 1;
        }

        public static InputLanguage ByIndex(uint index)
        {
            return List()[(int)index];
        }

        /// <summary>
        /// The two-letter ISO code of the layout's language, or "" for an index with no installed
        /// layout (the fake layout).
        /// </summary>
        public static string TwoLettersByIndex(uint index)
        {
            List<InputLanguage> list = List();
            return index < list.Count ? list[(int)index].Culture.TwoLetterISOLanguageName : "";
        }

        /// <summary>
        /// The index of the layout with this handle (HKL), or -1.
        /// </summary>
        public static int IndexByHandle(IntPtr handle)
        {
            return List().FindIndex(language => language.Handle == handle);
        }

        public static void TurnNext()
        {
            Turn(1);
        }

        public static void TurnPrevious()
        {
            Turn(-1);
        }

        /// <summary>
        /// Asks the foreground window to switch to the layout step places away from its own, as
        /// the system's layout hotkey does.
        /// </summary>
        static void Turn(int step)
        {
            IntPtr window = NativeMethods.GetForegroundWindow();
            if (window == IntPtr.Zero)
                return;

            List<InputLanguage> list = List();
            uint threadId = NativeMethods.GetWindowThreadProcessId(window, out _);
            int index = Math.Max(0, IndexByHandle(NativeMethods.GetKeyboardLayout(threadId)));
            InputLanguage target = list[(index + step + list.Count) % list.Count];
            NativeMethods.PostMessage(window, NativeMethods.WM_INPUTLANGCHANGEREQUEST, IntPtr.Zero, target.Handle);
        }
    }
}
