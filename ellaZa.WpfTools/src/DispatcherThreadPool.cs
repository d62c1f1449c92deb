/*
 * Hands out dispatcher threads round-robin from a fixed-size set and creates each one lazily on
 * first use. A lock serializes Get so that the slot and the index change together.
 */
namespace ellaZa.WpfTools
{
    using System;

    internal class DispatcherThreadPool
    {
        private readonly int size;
        private readonly DispatcherThread[] threads;
        private readonly object syncRoot = new object();

        private int currentIndex;

        public DispatcherThreadPool(int size = -1)
        {
            // Zero or negative, including the default -1, means one thread per processor; with 4
            // slots the fifth Get returns the first thread again.
            this.size = size <= 0 ? Environment.ProcessorCount : size;
            threads = new DispatcherThread[this.size];
        }

        public DispatcherThread Get()
        {
            lock (syncRoot)
            {
                if (threads[currentIndex] == null)
                {
                    threads[currentIndex] = new DispatcherThread();
                }
                var thread = threads[currentIndex];
                currentIndex++;
                if (currentIndex >= size)
                {
                    currentIndex = 0;
                }
                return thread;
            }
        }
    }
}
