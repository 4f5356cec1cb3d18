using System;
using System.Collections.Generic;
using System.Diagnostics;

using LayoutIndicator.Forms;

namespace LayoutIndicator.Helpers
{
    /// <summary>
    /// A queue of work run on the UI thread: once after a delay, or again and again until the
    /// work reports that it is done. Work may be queued from any thread.
    /// </summary>
    public class UiScheduler
    {
        private class Item
        {
            public long DueAt;
            public int IntervalMs;
            public Func<bool> Work;
        }

        private readonly object gate = new object();
        private readonly List<Item> items = new List<Item>();
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private System.Windows.Forms.Timer timer;

        /// <summary>
        /// Tasks waiting to run.
        /// </summary>
        public int TaskSize
        {
            get { lock (gate) return items.Count; }
        }

        public void Schedule(Action action, int delayMs = 0)
        {
            Add(() => { action(); return true; }, delayMs, delayMs);
        }

        /// <summary>
        /// Runs work every intervalMs, the first time after one interval, until it returns true.
        /// </summary>
        public void ScheduleRepeating(Func<bool> work, int intervalMs)
        {
            Add(work, intervalMs, intervalMs);
        }

        /// <summary>
        /// Starts running the queue; called on the UI thread, whose message loop then runs it.
        /// </summary>
        internal void Start()
        {
            timer = new System.Windows.Forms.Timer { Interval = 10 };
            timer.Tick += (sender, e) => RunDue();
            timer.Start();
        }

        internal void Stop()
        {
            timer?.Stop();
        }

        private void Add(Func<bool> work, int delayMs, int intervalMs)
        {
            lock (gate)
            {
                items.Add(new Item { DueAt = clock.ElapsedMilliseconds + Math.Max(0, delayMs), IntervalMs = Math.Max(0, intervalMs), Work = work });
            }
        }

        /// <summary>
        /// Runs every task that is due, in the order it was queued. A task that throws is logged
        /// and not repeated.
        /// </summary>
        internal void RunDue()
        {
            List<Item> due;
            lock (gate)
            {
                long now = clock.ElapsedMilliseconds;
                due = items.FindAll(item => item.DueAt <= now);
                items.RemoveAll(item => item.DueAt <= now);
            }

            foreach (Item item in due)
            {
                bool isDone;
                try
                {
                    isDone = item.Work();
                }
                catch (Exception e)
                {
                    MainForm.Log("Ошибка в задаче планировщика: " + e, nameof(UiScheduler));
                    isDone = true;
                }

                if (!isDone)
                {
                    item.DueAt = clock.ElapsedMilliseconds + item.IntervalMs;
                    lock (gate) items.Add(item);
                }
            }
        }
    }
}
