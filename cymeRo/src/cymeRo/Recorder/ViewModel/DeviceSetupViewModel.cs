/*
 * Wraps a camera or gyro device view model for device setup and exposes that one object through
 * two interfaces: one for the device and its screen, one for its properties context.
 */
using cymeRo.Properties;
using zensaNix;
using Microsoft.Win32;
using System.ServiceModel;

namespace cymeRo.Recorder.ViewModel
{
    internal class DeviceSetupViewModel : ViewModelBase
    {
        #region Constructors

        private readonly IDeviceWithScreenViewModel _device;
        private readonly IDevicePropertiesContext _propertiesContext;

        /// <summary>
        /// Each constructor stores the same instance in both readonly fields, so Device and
        /// PropertiesContext always refer to one object.
        /// </summary>
        public DeviceSetupViewModel(CameraViewModel camera)
        {
            _device = camera;
            _propertiesContext = camera;
        }

        public DeviceSetupViewModel(GyroDeviceViewModel gyroDevice)
        {
            _device = gyroDevice;
            _propertiesContext = gyroDevice;
        }

        #endregion

        #region Additional properties

        public IDeviceWithScreenViewModel Device
        {
            get { return _device; }
        }

        public IDevicePropertiesContext PropertiesContext
        {
            get { return _propertiesContext; }
        }

        /// <summary>
        /// Not cached: each read goes through Device.Screen.Screen again, so it returns the current
        /// screen's name.
        /// </summary>
        public string ScreenName
        {
            get { return Device.Screen.Screen.Name; }
        }

        #endregion
    }
}
