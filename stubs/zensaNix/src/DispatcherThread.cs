// Stand-in file of the zensaNix toolkit: moved from 025_ellaZaWpfTools (ellaZa.WpfTools.DispatcherThread);
// Dispose joined from its twin in 024_ellaZa/src/__Merged_classes.cs, IsDisposed and CreateTimer added for 020.
namespace zensaNix
{
    using System;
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

        private Dispatcher dispatcher;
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
                // Dispose runs once under the lock. Shutdown is queued at Send priority and ends
                // Dispatcher.Run, after which the background thread exits.
                dispatcher.BeginInvokeShutdown(DispatcherPriority.Send);
                disposed = true;
            }
        }

        public void Invoke(Action action)
        {
            dispatcher.Invoke(action);
        }

        public void BeginInvoke(Action action)
        {
            dispatcher.BeginInvoke(action);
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
                dispatcherCreatedSignal.Set();
            }

            Dispatcher.Run();
        }
    }
}
