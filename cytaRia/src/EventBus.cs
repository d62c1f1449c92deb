using System;
using System.Collections.Generic;
using System.Linq;

namespace cytaRia
{
    /// <summary>
    /// Delivers published messages to the handlers subscribed to the message type.
    /// </summary>
    public sealed class EventBus
    {
        readonly Dictionary<Type, List<object>> subscriptions = new Dictionary<Type, List<object>>();

        public Subscription<T> Subscribe<T>(Action<T> handler)
        {
            var subscription = new Subscription<T>(this, handler);
            lock (subscriptions)
            {
                List<object> list;
                if (!subscriptions.TryGetValue(typeof(T), out list))
                {
                    list = new List<object>();
                    subscriptions.Add(typeof(T), list);
                }
                list.Add(subscription);
            }
            return subscription;
        }

        public void Unsubscribe<T>(Subscription<T> subscription)
        {
            lock (subscriptions)
            {
                List<object> list;
                if (subscriptions.TryGetValue(typeof(T), out list))
                {
                    list.Remove(subscription);
                }
            }
        }

        /// <summary>
        /// Calls the handlers on the calling thread in the order they subscribed. The list is
        /// copied first, so a handler may subscribe or unsubscribe while it runs.
        /// </summary>
        public void Publish<T>(T message)
        {
            Subscription<T>[] handlers;
            lock (subscriptions)
            {
                List<object> list;
                if (!subscriptions.TryGetValue(typeof(T), out list))
                {
                    return;
                }
                handlers = list.Cast<Subscription<T>>().ToArray();
            }
            foreach (var subscription in handlers)
            {
                subscription.Handler(message);
            }
        }

        /// <summary>
        /// One handler subscribed to one message type; disposing it unsubscribes.
        /// </summary>
        public sealed class Subscription<T> : IDisposable
        {
            readonly EventBus bus;

            internal Subscription(EventBus bus, Action<T> handler)
            {
                this.bus = bus;
                Handler = handler;
            }

            internal Action<T> Handler { get; }

            public void Dispose()
            {
                bus.Unsubscribe(this);
            }
        }
    }
}
