/*
 * Base for one entry in the home page's list of device types that can be added. Each subclass
 * implements AddDevice. After a device is added, subclasses call RefreshDeviceList to ask
 * listeners to reload the device list.
 */
using cytaRia;
using cymeRo.Base;
using cymeRo.Recorder;
using cymeRo.Recorder.ViewModel;
using zensaNix;

namespace cymeRo.HomePage.ViewModel
{
    internal abstract class AddDeviceItemViewModel : ViewModelBase
    {
        public abstract void AddDevice();

        protected AddDeviceItemViewModel(DeviceModelInfo device)
        {
            deviceModel = device;
        }

        public DeviceModelInfo DeviceModel => deviceModel;

        public bool HasImplementationNote => !string.IsNullOrEmpty(DeviceModel.ImplementationNote);

        protected void RefreshDeviceList()
        {
            // Publishes only if an EventBus is registered; otherwise the refresh request is
            // silently dropped.
            ServiceLocator.GetService<EventBus>()?.Publish(new DeviceListRefreshIsNeededEventArgs());
        }

        private readonly DeviceModelInfo deviceModel;
    }
}
