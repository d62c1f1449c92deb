// Written from the callers in cymeRo (DeviceListViewModel, PipeServer): no file of the first commit declares it.
using System;
using System.Threading;
using System.Threading.Tasks;

namespace cytaRia
{
    /// <summary>
    /// Waits for a wait handle without blocking a thread: the task completes with true when the
    /// handle is signalled, or with false when the timeout elapses first.
    /// </summary>
    public static class WaitHandleExtensions
    {
        public static Task<bool> WaitOneAsync(this WaitHandle handle)
        {
            return handle.WaitOneAsync(Timeout.InfiniteTimeSpan);
        }

        public static Task<bool> WaitOneAsync(this WaitHandle handle, TimeSpan timeout)
        {
            var completion = new TaskCompletionSource<bool>();
            RegisteredWaitHandle registration = null;
            registration = ThreadPool.RegisterWaitForSingleObject(handle, (state, timedOut) =>
            {
                completion.TrySetResult(!timedOut);
                registration?.Unregister(null);
            }, null, timeout, true);
            return completion.Task;
        }
    }
}
