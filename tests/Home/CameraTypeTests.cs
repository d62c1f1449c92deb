using System;
using System.Linq;
using cymeRo.Recorder;
using cymeRo.Recorder.ViewModel;
using cytaRia;
using Xunit;

namespace cymeRo.Tests.Home
{
    public class CameraTypeTests
    {
        [Fact]
        public void SwitchingACameraTypeOffAndOnAsksForTheDeviceListToBeRefreshed()
        {
            var bus = new EventBus();
            ServiceLocator.Register(bus);
            int refreshRequests = 0;
            bus.Subscribe<DeviceListRefreshIsNeededEventArgs>(e => refreshRequests++);
            // The webcams, as the home page lists them (none here); a bundle of the test's own, as
            // GetInstance calls a Dispatcher member that Mono lacks.
            var bundle = (VideoSourceProviderBundle)Activator.CreateInstance(typeof(VideoSourceProviderBundle), true);
            VideoSourceHandle webcams = bundle.GetProviders().First();
            bool wasActive = webcams.IsActive;
            var cameraType = new CameraTypeViewModel(webcams);
            // Its display follows the provider on the UI dispatcher, which needs the WPF application
            // host: that part is left out.
            webcams.RemoveAvailabilityHandler((EventHandler)Delegate.CreateDelegate(typeof(EventHandler), cameraType, "Provider_AvailabilityUpdated"));
            try
            {
                cameraType.DisableCommand.Execute(null);
                Assert.False(webcams.IsActive);
                Assert.Equal(1, refreshRequests);

                cameraType.EnableCommand.Execute(null);
                Assert.True(webcams.IsActive);
                Assert.Equal(2, refreshRequests);
            }
            finally
            {
                if (!wasActive)
                    webcams.ReleaseEnumerator();
            }
        }
    }
}
