// Stand-in file of the zensaNix toolkit: moved from ellaZa.WpfTools (ellaZa.WpfTools.DispatcherThread);
// Dispose joined from its twin in 024_ellaZa/src/SkeletonTakeTrimmer.cs, IsDisposed and CreateTimer added for cymeRo.WebCam;
// Invoke, BeginInvoke, Dispose and the loop are written so that they run under Mono too (for cymeRo.KinectSdkLegacy, cymeRo.KinectSdk and cymeRo's bundle).
namespace zensaNix
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.ExceptionServices;
    using System.Threading;
    using System.Windows.Threading;

    /// <summary>
    /// Runs a WPF dispatcher on its own background thread, so thread-bound objects are created and
    /// used on one thread and the thread does not keep the process alive.
    /// </summary>
    public class DispatcherThread : IDisposable
    {
        private const string ObjName = "Dispatcher thread";

        private readonly Thread thread;
        private readonly object syncRoot = new object();
        private readonly ManualResetEvent dispatcherCreatedSignal = new ManualResetEvent(false);
        private readonly SortedDictionary<DispatcherPriority, Queue<Action>> waiting = new SortedDictionary<DispatcherPriority, Queue<Action>>();

        private Dispatcher dispatcher;
        private DispatcherFrame frame;
        private bool disposed;

        public DispatcherThread()
        {
            thread = new Thread(ThreadLoop)
            {
                IsBackground = true,
                Name = ObjName
            };
            thread.Start();

            // Blocks until the new thread has stored its dispatcher, so Invoke and BeginInvoke
            // never see it unset.
            dispatcherCreatedSignal.WaitOne();
        }

        public bool IsDisposed
        {
            get { lock (syncRoot) return disposed; }
        }

        public void Dispose()
        {
            lock (syncRoot)
            {
                if (disposed) return;
                // Dispose runs once under the lock. Ending the loop is queued at Send priority (Mono's
                // WindowsBase has no BeginInvokeShutdown), after which the background thread exits.
                Queue(DispatcherPriority.Send, () => frame.Continue = false);
                disposed = true;
            }
        }

        /// <summary>
        /// Runs the action on the thread and waits for it; its exception is thrown here, as Dispatcher.Invoke does.
        /// Queued by BeginInvoke(priority, method) because Mono's WindowsBase, under which the tests run, implements
        /// no other way.
        /// </summary>
        public void Invoke(Action action)
        {
            if (dispatcher.CheckAccess())
            {
                action();
                return;
            }

            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                Queue(DispatcherPriority.Send, () =>
                {
                    try { action(); }
                    catch (Exception ex) { error = ex; }
                    finally { done.Set(); }
                });
                done.Wait();
            }
            if (error != null)
                ExceptionDispatchInfo.Capture(error).Throw();
        }

        public void BeginInvoke(Action action)
        {
            Queue(DispatcherPriority.Normal, action);
        }

        /// <summary>
        /// The timer ticks on this thread. It starts enabled.
        /// </summary>
        public DispatcherTimer CreateTimer(TimeSpan interval, DispatcherPriority priority, EventHandler callback)
        {
            return new DispatcherTimer(interval, DispatcherPriority.Send, (s, e) => Queue(priority, () => callback(s, e)), dispatcher);
        }

        /// <summary>
        /// Mono's dispatcher marks the priorities that have work in one field, set and cleared under each priority's
        /// own lock, so work queued at one priority while its loop empties another can be left unrun for good. So all
        /// goes to it at one priority, and each turn runs the first of the highest priority waiting here.
        /// </summary>
        private void Queue(DispatcherPriority priority, Action action)
        {
            lock (waiting)
            {
                if (!waiting.TryGetValue(priority, out Queue<Action> queue))
                    waiting.Add(priority, queue = new Queue<Action>());
                queue.Enqueue(action);
            }
            dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(RunNext));
        }

        private void RunNext()
        {
            Action action;
            lock (waiting)
                action = waiting.Values.Last(queue => queue.Count > 0).Dequeue();
            action();
        }

        private void ThreadLoop()
        {
            lock (syncRoot)
            {
                dispatcher = Dispatcher.CurrentDispatcher;
                frame = new DispatcherFrame();
                dispatcherCreatedSignal.Set();
            }

            // What Dispatcher.Run does; Mono's Run shares one frame among all dispatchers, so a second thread would
            // fail there.
            Dispatcher.PushFrame(frame);
        }
    }
}
