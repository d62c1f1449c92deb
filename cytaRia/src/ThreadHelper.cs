using System;
using System.Threading;

namespace cytaRia
{
    public static class ThreadHelper
    {
        /// <summary>
        /// Waits for the thread to end and aborts it when it is still running after the timeout.
        /// </summary>
        public static void JoinOrAbort(this Thread thread, int millisecondsTimeout)
        {
            JoinOrAbort(thread, TimeSpan.FromMilliseconds(millisecondsTimeout));
        }

        public static void JoinOrAbort(this Thread thread, TimeSpan timeout)
        {
            if (!thread.Join(timeout))
            {
                thread.Abort();
            }
        }

        /// <summary>
        /// True once an abort was requested, whether or not the thread has ended yet.
        /// </summary>
        public static bool IsAborted(this Thread thread)
        {
            return (thread.ThreadState & (ThreadState.AbortRequested | ThreadState.Aborted)) != 0;
        }

        public static bool HasFinished(this Thread thread)
        {
            return (thread.ThreadState & (ThreadState.Stopped | ThreadState.Aborted)) != 0;
        }
    }
}
