/*
 * Moves taskbar accent-color changes onto one background thread and collapses bursts of requests
 * so only the newest color is applied. Request stores the wanted color, with null meaning clear,
 * and wakes the thread. Apply then finds taskbar windows by class, sets or removes a
 * transparent-gradient accent on each, and remembers which ones it painted. Repeats of the same
 * color are skipped for 5 seconds, and failed passes back off for growing delays. A shutdown
 * request is processed last and ends the thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using LayoutIndicator.App_Code.Common;
using LayoutIndicator.Common;
using LayoutIndicator.Forms;

namespace LayoutIndicator.Helpers
{
    /// <summary>
    /// Serializes and coalesces all taskbar-composition work on its own thread.
    /// </summary>
    internal sealed class TaskbarAeroWorker
    {
        private readonly object gate = new object();
        /// <summary>
        /// Windows this worker has given an accent, so that a clear touches only these.
        /// </summary>
        private readonly HashSet<IntPtr> paintedWindows = new HashSet<IntPtr>();
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private bool started, hasPending, stopping;
        private int? desiredColor, lastColor;
        /// <summary>
        /// Times on clock in milliseconds: nextRecovery is when an unchanged color may be applied
        /// again, and retryAfter is when a back-off ends.
        /// </summary>
        private long nextRecovery, retryAfter;
        private int consecutiveFailures;

        internal void Request(int? color, bool shutdown = false)
        {
            lock (gate)
            {
                // Once a shutdown is queued, further requests are dropped; a clear before the
                // thread exists has nothing to undo.
                if (stopping || (!started && color == null)) return;
                desiredColor = color;
                hasPending = true;
                stopping = shutdown;
                if (!started)
                {
                    started = true;
                    // A background thread, so it does not hold the process open.
                    new Thread(Run) { IsBackground = true, Name = "LayoutIndicator Aero" }.Start();
                }
                Monitor.Pulse(gate);
            }
        }

        private void Run()
        {
            int? target;
            bool final;
            do
            {
                lock (gate)
                {
                    while (!hasPending) Monitor.Wait(gate);
                    // Only the newest request is read; colors requested while Apply was running
                    // are overwritten and never applied.
                    target = desiredColor;
                    final = stopping;
                    hasPending = false;
                }
                try
                {
                    // Runs outside the lock, so Request never waits on native calls.
                    Apply(target, final);
                }
                catch (Exception e)
                {
                    lastColor = target;
                    BackOff();
                    MainForm.Log("Aero update failed: " + e, "TaskbarAeroWorker");
                }
            } while (!final);
        }

        private void Apply(int? color, bool finalRequest)
        {
            if (color == null && paintedWindows.Count == 0) return;
            long now = clock.ElapsedMilliseconds;
            // During a back-off, ordinary color requests are skipped; a final request always goes
            // through.
            if (!finalRequest && now < retryAfter && color != null) return;
            // The same color is re-applied only after the 5-second interval, which repaints
            // taskbars that lost it in the meantime.
            if (color != null && color == lastColor && now < nextRecovery) return;
            if (color == null && !finalRequest && lastColor == null && now < retryAfter) return;

            HashSet<IntPtr> windows = new HashSet<IntPtr>();
            foreach (string name in NativeConstants.TASKBAR_CLASSES)
            {
                IntPtr child = IntPtr.Zero;
                while ((child = NativeMethods.FindWindowEx(IntPtr.Zero, child, name, null)) != IntPtr.Zero)
                    if (!windows.Add(child)) break; // guard against an enumeration cycle
            }

            // Forgets painted windows that no longer exist.
            paintedWindows.IntersectWith(windows);
            // A color pass that finds no taskbar counts as failed and starts a back-off.
            bool complete = windows.Count > 0 || color == null;
            foreach (IntPtr window in windows)
            {
                if (color == null && !paintedWindows.Contains(window)) continue;
                if (ApplyToWindow(window, color)) { if (color != null) paintedWindows.Add(window); else paintedWindows.Remove(window); }
                else complete = false;
            }

            lastColor = color;
            nextRecovery = clock.ElapsedMilliseconds + 5000;
            if (complete) { consecutiveFailures = 0; retryAfter = 0; } else BackOff();
        }

        private void BackOff()
        {
            consecutiveFailures = Math.Min(consecutiveFailures + 1, 5);
            // Delays double from 2 s: 2000, 4000, 8000 and 16000 ms, then 32000 capped to 30000
            // ms; the count is capped at 5 so the shift stays small.
            retryAfter = clock.ElapsedMilliseconds + Math.Min(30000, 2000 << (consecutiveFailures - 1));
        }

        private static unsafe bool ApplyToWindow(IntPtr window, int? color)
        {
            NativeMethods.AccentPolicy accent = new NativeMethods.AccentPolicy
            {
                AccentState = color == null ? NativeMethods.AccentState.ACCENT_DISABLED
                                            : NativeMethods.AccentState.ACCENT_ENABLE_TRANSPARENTGRADIENT,
                GradientColor = color == null ? 0 : color.Value
            };
            // The pointer refers to the local accent, so data is valid only during this call.
            NativeMethods.WinCompatTrData data = new NativeMethods.WinCompatTrData(
                NativeMethods.WindowCompositionAttribute.WCA_ACCENT_POLICY, (IntPtr)(&accent),
                sizeof(NativeMethods.AccentPolicy));
            Stopwatch sw = Stopwatch.StartNew();
            bool success = NativeMethods.SetWindowCompositionAttribute(window, ref data) != 0;
            // Logs failed calls and any that took 50 ms or more.
            if (!success || sw.ElapsedMilliseconds >= 50)
                MainForm.Log(string.Format("Aero HWND=0x{0:X}, enabled={1}, success={2}, duration={3} ms",
                    window.ToInt64(), color != null, success, sw.ElapsedMilliseconds), "TaskbarAeroWorker");
            return success;
        }
    }
}
