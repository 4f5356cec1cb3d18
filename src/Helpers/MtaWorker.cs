using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace LayoutIndicator.Helpers
{
    /// <summary>
    /// One background MTA thread that runs queued work in the order it was queued. Objects that
    /// must stay on one thread (COM objects of the MTA) are used only from this worker.
    /// </summary>
    public sealed class MtaWorker : IDisposable
    {
        private readonly object gate = new object();
        private readonly Queue<Action> queue = new Queue<Action>();
        private readonly Action cleanup;
        private readonly int maxPendingRequests;
        private readonly Thread thread;
        private bool disposed;

        public MtaWorker(string name, Action cleanup, int maxPendingRequests)
        {
            this.cleanup = cleanup;
            this.maxPendingRequests = maxPendingRequests;
            thread = new Thread(Run) { IsBackground = true, Name = name };
            thread.SetApartmentState(ApartmentState.MTA);
            thread.Start();
        }

        /// <summary>
        /// Queues work and returns its result as a task. Work is refused, with a faulted task,
        /// once maxPendingRequests requests wait, and after Dispose.
        /// </summary>
        public Task<T> RunAsync<T>(string name, Func<T> work)
        {
            var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (gate)
            {
                if (disposed)
                    return Task.FromException<T>(new ObjectDisposedException(thread.Name, $"'{name}' refused: the worker is stopped"));
                if (queue.Count >= maxPendingRequests)
                    return Task.FromException<T>(new InvalidOperationException($"'{name}' refused: {queue.Count} requests are already waiting"));

                queue.Enqueue(() =>
                {
                    try
                    {
                        completion.SetResult(work());
                    }
                    catch (Exception e)
                    {
                        completion.SetException(e);
                    }
                });
                Monitor.Pulse(gate);
            }
            return completion.Task;
        }

        /// <summary>
        /// Throws when called from any thread but the worker's.
        /// </summary>
        public void VerifyAccess()
        {
            if (Thread.CurrentThread != thread)
                throw new InvalidOperationException($"Only the thread '{thread.Name}' may do this");
        }

        /// <summary>
        /// Work already queued still runs, then the cleanup runs on the worker and the thread ends.
        /// </summary>
        public void Dispose()
        {
            lock (gate)
            {
                if (disposed)
                    return;
                disposed = true;
                Monitor.Pulse(gate);
            }
            if (Thread.CurrentThread != thread)
                thread.Join();
        }

        private void Run()
        {
            while (true)
            {
                Action next;
                lock (gate)
                {
                    while (queue.Count == 0 && !disposed)
                        Monitor.Wait(gate);
                    if (queue.Count == 0)
                        break;
                    next = queue.Dequeue();
                }
                next();
            }
            cleanup?.Invoke();
        }
    }
}
