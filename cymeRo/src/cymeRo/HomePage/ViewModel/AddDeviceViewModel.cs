/*
 * Backs the home page's add-device area. It exposes three lists of item view models: pairable
 * motion controllers, and video devices split into colour cameras and depth sensors. It also
 * exposes one command that runs the chosen item's AddDevice. The DisableAddDevice flag gates the
 * command. TryRunPairing can bypass that flag to start pairing by device-type name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Input;
using cytaRia;
using cymeRo.Base;
using cymeRo.Base.VideoSource;
using cymeRo.Recorder;
using cymeRo.Recorder.ViewModel;
using zensaNix;
using cymeRo.ViewModel;
using TaskDialogInterop;

namespace cymeRo.HomePage.ViewModel
{
    /// <summary>
    /// <see cref="ViewModelBase" /> for available actions on the HomePage for connecting new devices.
    /// </summary>
    internal class AddDeviceViewModel : ViewModelBase
    {
        public AddDeviceViewModel()
        {
            // The command parameter is the list item itself, and CanExecute simply mirrors
            // DisableAddDevice.
            this.addDeviceCommand = new DelegateCommand(p => this.AddDevice(p), this.CanAddDevice);
        }

        public bool DisableAddDevice
        {
            get { return this.disableAddDevice; }
            set
            {
                // SetPropertyValue reports whether the value changed; only a real change needs the
                // command's cached CanExecute result refreshed.
                if (!this.SetPropertyValue(value, ref this.disableAddDevice, EncryptedResourceLoader.GetString(382324908)))
                    return;

                this.addDeviceCommand.InvalidateCanExecute(); // re-compute the cached result
            }
        }

        public IEnumerable<AddDeviceItemViewModel> MotionControllersToPair
        {
            get
            {
                // Each read builds new item view models from the current pairing providers, sorted
                // by model name.
                var del = GyroSourceProviderBundle.GetInstance().GetPairingProviders();
                return del.Select(p => new AddGyroDeviceItemViewModel(p)).OrderBy(p => p.DeviceModel.Name);
            }
        }

        /// <see cref="AddVideoDeviceItemViewModel.IsDepthSensor"/>
        public IEnumerable<AddDeviceItemViewModel> ColorCamerasToAdd
        {
            get { return this.VideoDevicesToAdd.Where(d => !d.IsDepthSensor).OrderBy(d => d.DeviceModel.Name); }
        }

        /// <see cref="AddVideoDeviceItemViewModel.IsDepthSensor"/>
        public IEnumerable<AddDeviceItemViewModel> DepthSensorsToAdd
        {
            get { return this.VideoDevicesToAdd.Where(d => d.IsDepthSensor).OrderBy(d => d.DeviceModel.Name); }
        }

        private IEnumerable<AddVideoDeviceItemViewModel> VideoDevicesToAdd
        {
            get
            {
                // Flattens every provider's supported devices into one sequence, pairing each
                // device with its own provider. The sequence is rebuilt on every read.
                return VideoSourceProviderBundle.GetInstance().GetProviders().SelectMany(
                    p => p.GetSupportedDevices().Select(d => new AddVideoDeviceItemViewModel(d, p)));
            }
        }

        public ICommand AddDeviceCommand => this.addDeviceCommand;

        /// <summary>
        /// Matches the name case-insensitively against the motion controllers, starts the first
        /// match even while adding is disabled, and returns false if none match.
        /// </summary>
        public bool TryRunPairing(string deviceTypeName)
        {
            foreach (var deviceToPair in this.MotionControllersToPair)
            {
                if (!deviceToPair.DeviceModel.Name.Equals(deviceTypeName, StringComparison.InvariantCultureIgnoreCase))
                    continue;

                this.AddDevice(deviceToPair, true);
                return true;
            }
            return false;
        }

        private bool CanAddDevice(object item)
        {
            return !this.DisableAddDevice;
        }

        /// <summary>
        /// force skips the DisableAddDevice check; the item must be an AddDeviceItemViewModel, or
        /// the cast throws.
        /// </summary>
        private void AddDevice(object item, bool force = false)
        {
            if (!force && !this.CanAddDevice(item))
                return;

            ((AddDeviceItemViewModel) item).AddDevice();
        }

        private readonly DelegateCommand addDeviceCommand;

        private bool disableAddDevice;
    }
}
