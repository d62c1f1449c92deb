using System;

namespace cytaRia
{
    /// <summary>
    /// An action together with the interval at which its owner invokes it.
    /// </summary>
    public sealed class IntervalActionInvoker
    {
        readonly Action action;

        public IntervalActionInvoker(TimeSpan interval, Action action)
        {
            Interval = interval;
            this.action = action;
        }

        public TimeSpan Interval { get; }

        public void Invoke()
        {
            action();
        }
    }
}
