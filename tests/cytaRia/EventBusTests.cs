using System.Collections.Generic;
using cytaRia;
using Xunit;

namespace cymeRo.Tests.cytaRia
{
    public class EventBusTests
    {
        sealed class Opened { }

        sealed class Closed { }

        [Fact]
        public void PublishReachesTheSubscribersOfThatTypeUntilTheyUnsubscribe()
        {
            var bus = new EventBus();
            var seen = new List<string>();
            var first = bus.Subscribe<Opened>(m => seen.Add("first"));
            var second = bus.Subscribe<Opened>(m => seen.Add("second"));
            bus.Subscribe<Closed>(m => seen.Add("closed"));

            bus.Publish(new Opened());
            bus.Unsubscribe(first);
            bus.Publish(new Opened());
            second.Dispose();
            bus.Publish(new Opened());

            Assert.Equal(new[] { "first", "second", "second" }, seen);
        }

        [Fact]
        public void AHandlerMayUnsubscribeWhilePublishIsRunning()
        {
            var bus = new EventBus();
            int calls = 0;
            EventBus.Subscription<Opened> self = null;
            self = bus.Subscribe<Opened>(m => { calls++; bus.Unsubscribe(self); });
            bus.Subscribe<Opened>(m => calls++);

            bus.Publish(new Opened());
            bus.Publish(new Opened());

            Assert.Equal(3, calls);
        }
    }
}
