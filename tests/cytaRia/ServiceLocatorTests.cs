using System;
using cytaRia;
using Xunit;

namespace cymeRo.Tests.cytaRia
{
    public class ServiceLocatorTests
    {
        interface IRegistered { }

        interface INeverRegistered { }

        sealed class Registered : IRegistered { }

        [Fact]
        public void ServicesAreFoundByTheTypeTheyWereRegisteredUnder()
        {
            var service = new Registered();
            ServiceLocator.Register<IRegistered>(service);

            Assert.Same(service, ServiceLocator.GetService<IRegistered>());
            Assert.Same(service, ServiceLocator.GetRequiredService<IRegistered>());
            Assert.Null(ServiceLocator.GetService<Registered>());
        }

        [Fact]
        public void AMissingRequiredServiceThrows()
        {
            Assert.Null(ServiceLocator.GetService<INeverRegistered>());
            Assert.Throws<InvalidOperationException>(() => ServiceLocator.GetRequiredService<INeverRegistered>());
        }
    }
}
