using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using cymeRo.Recorder;
using cymeRo.Recorder.ViewModel;
using cytaRia;
using zensaNix;
using Xunit;

namespace cymeRo.Tests.Home
{
    public class CameraTypeTests
    {
        /// <summary>
        /// The next refresh of the device list that ends.
        /// </summary>
        static Task NextRefresh(DeviceListViewModel devices)
        {
            var refreshed = new TaskCompletionSource<bool>();
            PropertyChangedEventHandler handler = null;
            handler = (sender, e) =>
            {
                if (e.PropertyName == nameof(DeviceListViewModel.IsUpdatingAvailableDevices) && !devices.IsUpdatingAvailableDevices)
                {
                    devices.PropertyChanged -= handler;
                    refreshed.SetResult(true);
                }
            };
            devices.PropertyChanged += handler;
            return refreshed.Task;
        }

        [Fact]
        public void SwitchingACameraTypeOnAndOffRefreshesTheDeviceList()
        {
            ServiceLocator.Register(new EventBus());
            ServiceLocator.Register(new AssemblyResolver(AppDomain.CurrentDomain));
            ServiceLocator.Register<IDialogService>(new Dialogs());
            // The Xtion 2 camera type (off by default) lists the simulated OpenNI2 camera.
            VideoSourceHandle xtion2 = VideoSourceProviderBundle.GetInstance().GetProviders().Single(p => p.GetSourceType() == typeof(cymeRo.Xtion2.Xtion2VideoSourceProvider));
            using (var thread = new DispatcherThread())
            {
                Task test = null;
                thread.Invoke(() =>
                {
                    SynchronizationContext.SetSynchronizationContext(new DispatcherContext(thread));
                    var devices = new DeviceListViewModel();
                    var cameraType = new CameraTypeViewModel(xtion2);
                    // Its display follows the provider on the UI dispatcher through the WPF application host,
                    // which Mono lacks: that part is left out.
                    xtion2.RemoveAvailabilityHandler((EventHandler)Delegate.CreateDelegate(typeof(EventHandler), cameraType, "Provider_AvailabilityUpdated"));
                    test = Run(devices, cameraType);
                });
                try
                {
                    Assert.True(test.Wait(TimeSpan.FromMinutes(1)));
                    test.GetAwaiter().GetResult();
                }
                finally
                {
                    xtion2.ReleaseEnumerator();
                }
            }
        }

        static async Task Run(DeviceListViewModel devices, CameraTypeViewModel cameraType)
        {
            try
            {
                Task refresh = NextRefresh(devices);
                cameraType.EnableCommand.Execute(null);
                await refresh;
                Assert.Contains("ASUS Xtion 2", devices.AvailableCameras.Select(c => c.ModelName));

                refresh = NextRefresh(devices);
                cameraType.DisableCommand.Execute(null);
                await refresh;
                Assert.DoesNotContain("ASUS Xtion 2", devices.AvailableCameras.Select(c => c.ModelName));
            }
            finally
            {
                devices.Dispose();
            }
        }
    }
}
