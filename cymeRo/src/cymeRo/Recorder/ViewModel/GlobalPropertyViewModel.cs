/*
 * Shows one property shared by several devices as a single value. It is enabled only when every
 * device exposes and enables it, its value is read from the first device, and a new value is
 * written to all of them.
 */
using System.Collections.Generic;
using System.Linq;
using cymeRo.Base;

namespace cymeRo.Recorder.ViewModel
{
    internal class GlobalPropertyViewModel : PropertyViewModelBase
    {
        private readonly IDeviceViewModel[] devices;

        public GlobalPropertyViewModel(IEnumerable<IDeviceViewModel> devices, IProperty property) : base(property)
        {
            this.devices = devices.ToArray();
        }

        public void InvalidateLocalProperties()
        {
            // Only devices that also implement IDevicePropertiesContext are asked to invalidate.
            foreach (var devicePropertiesContext in this.devices.OfType<IDevicePropertiesContext>())
            {
                devicePropertiesContext.InvalidateProperties();
            }
        }

        protected override bool GetIsEnabled()
        {
            return devices.All(d => d.Source.AllProperties.Contains(Property) && d.Source.IsPropertyEnabled(Property));
        }

        protected override object GetValue()
        {
            // With no devices, First throws, while GetIsEnabled returns true because All is true
            // on an empty set.
            return devices.First().Source.GetProperty(Property);
        }

        protected override void SetValue(object value)
        {
            foreach (var device in devices)
            {
                device.Source.SetProperty(Property, value);
            }
        }
    }
}
