namespace ellaZa.WpfTools
{
    using System;
    using System.Threading;
    using System.Windows.Threading;

    /// <summary>
    /// Runs a WPF dispatcher on its own background thread, so thread-bound objects are created and
    /// used on one thread and the thread does not keep the process alive.
    /// </summary>
    internal class DispatcherThread
    {
        private const string ObjName = "Dispatcher thread";

        private readonly Thread thread;
        private readonly object syncRoot = new object();
        private readonly ManualResetEvent dispatcherCreatedSignal = new ManualResetEvent(false);

        private Dispatcher dispatcher;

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

        public void Invoke(Action action)
        {
            dispatcher.Invoke(action);
        }

        public void BeginInvoke(Action action)
        {
            dispatcher.BeginInvoke(action);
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
