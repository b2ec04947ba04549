// Stand-in for Foundation's run loops and main-thread calls of .NET for macOS, which cannot be had
// here. NSApplication.Main runs a queue of actions on the thread that called it; while it runs,
// InvokeOnMainThread and BeginInvokeOnMainThread from other threads go through that queue. When no
// main loop runs (a program or test driving the screens itself), both run the action at once, but one
// at a time, as the main thread runs them.
using System;
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace Foundation
{
    public class NSRunLoop : NSObject
    {
        [ThreadStatic]
        private static NSRunLoop _current;

        public static NSRunLoop Main { get; } = new NSRunLoop();

        public static NSRunLoop Current => MainQueue.IsMainThread ? Main : _current ??= new NSRunLoop();
    }

    internal static class MainQueue
    {
        private static readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();
        private static Thread _thread;
        private static readonly object _inline = new object();

        /// <summary>
        /// Run after the queue empties (AppKit lays out its windows here).
        /// </summary>
        internal static Action Idle { get; set; }

        internal static bool Running { get; private set; }

        internal static bool IsMainThread => _thread == Thread.CurrentThread || (!Running && _thread == null);

        internal static void MarkMainThread() => _thread = Thread.CurrentThread;

        internal static void Invoke(Action action)
        {
            if (!Running || _thread == Thread.CurrentThread)
            {
                lock (_inline)
                {
                    action();
                }
                return;
            }
            ExceptionDispatchInfo error = null;
            using var done = new ManualResetEventSlim();
            _queue.Add(() =>
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    error = ExceptionDispatchInfo.Capture(ex);
                }
                finally
                {
                    done.Set();
                }
            });
            done.Wait();
            error?.Throw();
        }

        internal static void Post(Action action)
        {
            if (Running)
            {
                _queue.Add(action);
            }
            else
            {
                lock (_inline)
                {
                    action();
                }
            }
        }

        /// <summary>
        /// Runs <paramref name="first"/>, then every queued action in turn until Stop.
        /// </summary>
        internal static void Run(Action first)
        {
            _thread = Thread.CurrentThread;
            Running = true;
            var previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(new MainSynchronizationContext());
            _queue.Add(first);
            try
            {
                while (Running || _queue.Count > 0)
                {
                    var action = _queue.Take();
                    try
                    {
                        action();
                    }
                    catch (Exception ex)
                    {
                        Console.Error.WriteLine(ex);
                    }
                    if (_queue.Count == 0)
                    {
                        Idle?.Invoke();
                    }
                }
            }
            finally
            {
                Running = false;
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }

        internal static void Stop()
        {
            Running = false;
            _queue.Add(() => { });
        }

        private sealed class MainSynchronizationContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state)
            {
                if (Running)
                {
                    _queue.Add(() => d(state));
                }
                else
                {
                    ThreadPool.QueueUserWorkItem(_ => d(state));
                }
            }

            public override void Send(SendOrPostCallback d, object state) => Invoke(() => d(state));

            public override SynchronizationContext CreateCopy() => this;
        }
    }
}
