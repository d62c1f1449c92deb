/*
 * Hands out DispatcherThreads in rotation from a fixed-size array, creating each one on its first
 * use. The size defaults to the processor count when zero or negative is passed.
 */
using System;

internal sealed class RoundRobinPool : IDisposable {
    private readonly int numberOfThreads;
    private readonly DispatcherThread[] threads;
    private int threadsPosition;
    private readonly object locker = new object();

    public RoundRobinPool(int numberOfThreads = -1) {
        this.numberOfThreads = numberOfThreads <= 0 ? Environment.ProcessorCount : numberOfThreads;
        threads = new DispatcherThread[this.numberOfThreads];
    }

    public void Dispose() {
        lock (locker) {
            foreach (DispatcherThread thread in threads) {
                thread?.Dispose();
            }
        }
    }

    public DispatcherThread Next() {
        lock (locker) {
            if (threads[threadsPosition] == null) threads[threadsPosition] = new DispatcherThread();
            DispatcherThread thread = threads[threadsPosition];
            threadsPosition++;
            // Wraps to zero, so with 4 slots the calls return slots 0, 1, 2, 3, 0, and so on.
            if (threadsPosition >= numberOfThreads) threadsPosition = 0;
            return thread;
        }
    }
}
