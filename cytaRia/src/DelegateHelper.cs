using System;
using System.Threading;

namespace cytaRia
{
    /// <summary>
    /// Raises events and runs delegates, at once or on the thread pool.
    /// </summary>
    public static class DelegateHelper
    {
        /// <summary>
        /// Raises the event with empty arguments; does nothing when nobody subscribed.
        /// </summary>
        public static void RaiseEvent(object sender, EventHandler handler)
        {
            handler?.Invoke(sender, EventArgs.Empty);
        }

        public static void RaiseEvent<TEventArgs>(object sender, EventHandler<TEventArgs> handler, TEventArgs e)
        {
            handler?.Invoke(sender, e);
        }

        /// <summary>
        /// Raises the event on a thread-pool thread, so the subscribers may run after this call returns.
        /// </summary>
        public static void RaiseEventAsync(object sender, EventHandler handler)
        {
            if (handler != null)
            {
                ThreadPool.QueueUserWorkItem(state => handler(sender, EventArgs.Empty));
            }
        }

        public static void RaiseEventAsync<TEventArgs>(object sender, EventHandler<TEventArgs> handler, TEventArgs e)
        {
            if (handler != null)
            {
                ThreadPool.QueueUserWorkItem(state => handler(sender, e));
            }
        }

        /// <summary>
        /// Runs the action on a thread-pool thread.
        /// </summary>
        public static void InvokeAsync(Action action)
        {
            ThreadPool.QueueUserWorkItem(state => action());
        }

        public static void InvokeAsync<T>(Action<T> action, T argument)
        {
            ThreadPool.QueueUserWorkItem(state => action(argument));
        }
    }
}
