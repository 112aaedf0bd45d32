/*
 * Runs queued delegates one at a time on a single background STA thread, so STA-bound COM work can
 * be requested from any thread. Start creates the queue and thread once. RunAsync wraps each
 * delegate so that it completes a TaskCompletionSource, and ThreadProc polls the queue every 50 ms
 * until disposal. Start must come before RunAsync; otherwise RunAsync completes at once with
 * default(T).
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace AIDesktopTools.Agent
{
    /// <summary>
    /// Dedicated STA thread for COM interop calls.
    /// </summary>
    public sealed class StaComThread : IDisposable
    {
        private Thread _thread;
        private BlockingCollection<Action> _workQueue;
        private readonly ManualResetEventSlim _threadReady = new ManualResetEventSlim(false);
        private volatile bool _disposed;

        public bool IsRunning => _thread != null && _thread.IsAlive;

        public void Start()
        {
            // A second call does nothing. Because _thread is never cleared, the thread cannot be
            // restarted after Dispose either.
            if (_thread != null) return;

            _workQueue = new BlockingCollection<Action>();
            _threadReady.Reset();

            _thread = new Thread(ThreadProc)
            {
                Name = "StaComThread",
                IsBackground = true
            };
            _thread.SetApartmentState(ApartmentState.STA);
            _thread.Start();
            // The wait result is ignored, so Start returns after at most 5 s whether or not the
            // thread signalled.
            _threadReady.Wait(TimeSpan.FromSeconds(5));
        }

        private void ThreadProc()
        {
            _threadReady.Set();
            while (!_disposed)
            {
                try
                {
                    Action item;
                    // The 50 ms poll lets the loop re-check _disposed; items still queued at
                    // disposal never run.
                    if (_workQueue.TryTake(out item, 50))
                        item();
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("[StaComThread] Work item error: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Queue a work item from any thread and asynchronously wait for it to complete.
        /// The returned task is canceled if the timeout expires first.
        /// </summary>
        public Task<T> RunAsync<T>(Func<T> func, int timeoutMs = 30000)
        {
            // The default(T) returned here cannot be told apart from a real default result.
            if (_disposed || _workQueue == null)
                return Task.FromResult<T>(default(T));

            var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            var cts = new CancellationTokenSource(timeoutMs);
            // The timeout clock starts at enqueue, so time spent waiting in the queue counts
            // toward it. A timed-out item still runs later, and its result is discarded by
            // TrySetResult.
            cts.Token.Register(() => tcs.TrySetCanceled());

            _workQueue.Add(() =>
            {
                try
                {
                    var result = func();
                    tcs.TrySetResult(result);
                }
                catch (Exception ex)
                {
                    tcs.TrySetException(ex);
                }
                finally
                {
                    cts.Dispose();
                }
            });

            return tcs.Task;
        }

        public Task RunAsync(Action action, int timeoutMs = 30000)
        {
            // The dummy 0 result lets the Task<int> serve as a plain Task.
            return RunAsync<int>(() => { action(); return 0; }, timeoutMs);
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            _workQueue?.CompleteAdding();
            // Waits at most 3 s; the queue is disposed afterwards even if the thread is still
            // running.
            if (_thread != null && _thread.IsAlive)
                _thread.Join(3000);
            _workQueue?.Dispose();
            _threadReady?.Dispose();
        }
    }
}
