/*
 * Finds the taskbar windows by class name through FindWindowEx and answers count, index and
 * for-each queries over them. Every public call enumerates anew, so two calls can disagree when
 * monitors are added or removed between them.
 */
using System;
using System.Collections.Generic;

using LayoutIndicator.Common;

namespace LayoutIndicator.App_Code.Common
{
    /// <summary>
    /// The taskbar windows of all monitors: the primary one first, then the secondary ones, found
    /// anew on each call.
    /// </summary>
    public static class TaskbarCollection
    {
        static List<Window> List()
        {
            var result = new List<Window>();
            foreach (string className in NativeConstants.TASKBAR_CLASSES)
            {
                IntPtr handle = IntPtr.Zero;
                // Passing the last found handle as the child-after argument resumes the search
                // after it; the search for a class ends when FindWindowEx returns zero.
                while ((handle = NativeMethods.FindWindowEx(IntPtr.Zero, handle, className, null)) != IntPtr.Zero)
                {
                    // A handle already in the list ends the search for this class instead of being
                    // added twice.
                    if (result.Exists(window => window.Handle == handle))
                        break;
                    result.Add(new Window(handle));
                }
            }
            return result;
        }

        public static int Count()
        {
            return List().Count;
        }

        public static bool IsValidIndex(int index)
        {
            return index >= 0 && index < Count();
        }

        public static Window ByIndex(int index)
        {
            return List()[index];
        }

        public static void Map(Action<Window> action)
        {
            List().ForEach(action);
        }
    }
}
