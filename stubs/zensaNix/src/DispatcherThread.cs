// Stand-in file of the zensaNix toolkit: moved from 025_ellaZaWpfTools (ellaZa.WpfTools.DispatcherThread);
// Dispose joined from its twin in 024_ellaZa/src/__Merged_classes.cs, IsDisposed and CreateTimer added for 020;
// Invoke, BeginInvoke, Dispose and the loop are written so that they run under Mono too (for 001, 007 and 013's bundle).
namespace zensaNix
{
    using System;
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

        /// <summary>
        /// Every operation is queued at one priority: Mono's dispatcher marks a priority's queue as pending in bits
        /// it updates under that queue's lock only, so an operation queued at one priority just as one of another
        /// priority ends can be lost, never run.
        /// </summary>
        private const DispatcherPriority Priority = DispatcherPriority.Normal;

        private readonly Thread thread;
        private readonly object syncRoot = new object();
        private readonly ManualResetEvent dispatcherCreatedSignal = new ManualResetEvent(false);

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
                // Dispose runs once under the lock. Ending the loop is queued as the thread's other work is
                // (Mono's WindowsBase has no BeginInvokeShutdown), after which the background thread exits.
                dispatcher.BeginInvoke(Priority, new Action(() => frame.Continue = false));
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
                dispatcher.BeginInvoke(Priority, new Action(() =>
                {
                    try { action(); }
                    catch (Exception ex) { error = ex; }
                    finally { done.Set(); }
                }));
                done.Wait();
            }
            if (error != null)
                ExceptionDispatchInfo.Capture(error).Throw();
        }

        public void BeginInvoke(Action action)
        {
            dispatcher.BeginInvoke(Priority, action);
        }

        /// <summary>
        /// The timer ticks on this thread. It starts enabled.
        /// </summary>
        public DispatcherTimer CreateTimer(TimeSpan interval, DispatcherPriority priority, EventHandler callback)
        {
            return new DispatcherTimer(interval, priority, callback, dispatcher);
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
