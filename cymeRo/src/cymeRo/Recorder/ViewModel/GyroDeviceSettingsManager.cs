/*
 * Keeps a list of GyroDeviceSettings records in step with live gyro device view models, and
 * restores those records onto devices; this class reaches the list only through the host's
 * AccessSettings callback. StartManagingGyroDevice hooks device and screen events, and their
 * handlers copy changed values into the record matching the device's ModelName and DevicePath.
 * ApplyToGyroDevice pushes a stored record back onto the device in phases chosen by
 * DeviceSettingsApplication, or creates a record from the device when none matches. Each event
 * handler first checks that the host still manages the device and unhooks itself if not.
 */
using System;
using System.Linq;
using System.ComponentModel;
using cytaRia;
using cymeRo.Base;
using cymeRo.Recorder.Settings;

namespace cymeRo.Recorder.ViewModel
{
    internal class GyroDeviceSettingsManager
    {
        private readonly ISettingsManagementHost<GyroDeviceViewModel, GyroDeviceSettings> host;

        public GyroDeviceSettingsManager(ISettingsManagementHost<GyroDeviceViewModel, GyroDeviceSettings> host)
        {
            this.host = host;
        }

        private static readonly TraceWriter trace = new TraceWriter(typeof(GyroDeviceSettingsManager));

        public void StartManagingGyroDevice(GyroDeviceViewModel gyroDevice)
        {
            // The screen handler is attached only to the screen present now; a later screen is
            // hooked in OnGyroDeviceScreenChanged.
            gyroDevice.PropertyChanged += OnGyroDevicePropertyChanged;
            gyroDevice.PropertiesInvalidated += OnGyroDevicePropertiesInvalidated;
            var screen = gyroDevice.Screen;
            if (screen != null)
            {
                screen.PropertyChanged += OnGyroScreenPropertyChanged;
            }
        }

        public void StopManagingGyroDevice(GyroDeviceViewModel gyroDevice)
        {
            gyroDevice.PropertyChanged -= OnGyroDevicePropertyChanged;
            var screen = gyroDevice.Screen;
            if (screen != null)
            {
                screen.PropertyChanged -= OnGyroScreenPropertyChanged;
            }
        }

        public void ApplyToGyroDevice(GyroDeviceViewModel gyroDevice, DeviceSettingsApplication application)
        {
            var gyroSettings = FindForGyroDevice(gyroDevice);
            if (gyroSettings != null)
            {
                trace.Information($"apply under [{gyroDevice.ModelName}] [{gyroDevice.Source.DevicePath}:{application}]");
                // Failures while applying are logged as warnings and not rethrown to the caller.
                try
                {
                    ApplyToGyroDevice(gyroDevice, gyroSettings, application);
                    trace.Information("applied");
                }
                catch (Exception exc)
                {
                    trace.Warning(exc, "failed");
                }
            }
            else
            {
                // With no matching record nothing is applied; instead, the device's current state
                // becomes a new stored record.
                gyroSettings = CreateForGyroDevice(gyroDevice, application);
                host.AccessSettings(settings => settings.Add(gyroSettings));
            }
        }

        private void OnGyroDevicePropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            var gyroDevice = (GyroDeviceViewModel)sender;
            // Events from a device the host no longer manages unhook this handler and are ignored.
            if (!host.IsManagingDevice(gyroDevice))
            {
                gyroDevice.PropertyChanged -= OnGyroDevicePropertyChanged;
                return;
            }
            var settings = FindForGyroDevice(gyroDevice);
            if (settings != null)
            {
                switch (args.PropertyName)
                {
                    case nameof(gyroDevice.IsEnabled):
                        settings.IsEnabled = gyroDevice.IsEnabled;
                        break;
                    case nameof(gyroDevice.Index):
                        settings.Index = gyroDevice.Index;
                        break;
                    case nameof(gyroDevice.IsCalibrated):
                        // Only a device that becomes calibrated copies its calibration data;
                        // turning uncalibrated keeps the last stored data.
                        if (gyroDevice.IsCalibrated)
                        {
                            settings.CalibrationData = gyroDevice.Source.CalibrationData;
                        }
                        break;
                    case nameof(gyroDevice.Screen):
                        // A replaced screen gets the stored view and a new subscription. The old
                        // screen's handler is dropped by OnGyroScreenPropertyChanged once no
                        // managed device owns that screen.
                        OnGyroDeviceScreenChanged(gyroDevice, settings);
                        break;
                }
            }
        }

        private void OnGyroDevicePropertiesInvalidated(object sender, EventArgs e)
        {
            var gyroDevice = (GyroDeviceViewModel)sender;
            if (!host.IsManagingDevice(gyroDevice))
            {
                gyroDevice.PropertiesInvalidated -= OnGyroDevicePropertiesInvalidated;
                return;
            }
            // No property snapshot is taken while the source status is Error or Ready.
            if (gyroDevice.Source.Status == Base.GyroSource.GyroSourceStatus.Error || gyroDevice.Source.Status == Base.GyroSource.GyroSourceStatus.Ready)
            {
                return;
            }
            var settings = FindForGyroDevice(gyroDevice);
            if (settings == null)
            {
                return;
            }
            // While this flag is set, the stored values are kept as they are. ApplyToGyroDevice
            // clears it after writing them to the device, and only then do invalidations start
            // overwriting them.
            if (settings.PropertiesNotAppliedToDevice)
            {
                return;
            }
            // Properties flagged NotPersistent are never stored. The rest are upserted by name: an
            // existing entry gets the new value, and a missing one is appended.
            var allowedProperties = gyroDevice.Source.AllProperties.Where(p => (p.Usage & PropertyUsage.NotPersistent) != PropertyUsage.NotPersistent);
            foreach (var prop in allowedProperties)
            {
                var value = gyroDevice.Source.GetProperty(prop);
                var existing = settings.Properties.FirstOrDefault(ps => ps.Name == prop.Name);
                if (existing == null)
                {
                    settings.Properties.Add(new PropertySettings
                    {
                        Name = prop.Name,
                        Value = value
                    });
                }
                else
                {
                    existing.Value = value;
                }
            }
        }

        private void OnGyroDeviceScreenChanged(GyroDeviceViewModel gyroDevice, GyroDeviceSettings settings)
        {
            var screen = gyroDevice.Screen;
            if (screen != null)
            {
                ApplyToGyroDeviceScreen(settings, screen);
                screen.PropertyChanged += OnGyroScreenPropertyChanged;
            }
        }

        private void OnGyroScreenPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            var screen = (GyroScreenViewModel)sender;
            GyroDeviceViewModel gyroDevice = null;
            // The owning device is found by screen reference among the managed devices; a screen
            // held by no managed device unhooks itself.
            host.AccessManagedDevices(managedGyroDevices => gyroDevice = managedGyroDevices.Where(gd => gd.Screen == screen).FirstOrDefault());
            if (gyroDevice == null)
            {
                screen.PropertyChanged -= OnGyroScreenPropertyChanged;
                return;
            }
            var settings = FindForGyroDevice(gyroDevice);
            if (settings == null)
            {
                return;
            }
            switch (args.PropertyName)
            {
                // Only the View property is persisted, and the screen record is created on its
                // first change.
                case nameof(screen.View):
                    if (settings.Screen == null)
                    {
                        settings.Screen = new GyroScreenSettings();
                    }
                    settings.Screen.View = screen.View;
                    break;
            }
        }

        private void ApplyToGyroDevice(GyroDeviceViewModel gyroDevice, GyroDeviceSettings settings, DeviceSettingsApplication application)
        {
            // Anything other than AfterChangeMode restores the enable state, index, calibration
            // and screen view; AfterChangeMode restores only the device properties.
            if (application != DeviceSettingsApplication.AfterChangeMode)
            {
                gyroDevice.IsEnabled = settings.IsEnabled;
                gyroDevice.Index = settings.Index;
                if (settings.CalibrationData != null)
                {
                    gyroDevice.Source.CalibrationData = settings.CalibrationData;
                    gyroDevice.InvalidateCalibration();
                }
            }
            if (application == DeviceSettingsApplication.AfterChangeMode)
            {
                for (var i = 0; i < settings.Properties.Count; i++)
                {
                    var ps = settings.Properties[i];
                    var prop = gyroDevice.Source.AllProperties.FirstOrDefault(p => p.Name == ps.Name);
                    // Stored properties that the device does not expose are skipped but kept in
                    // the record.
                    if (prop == null)
                    {
                        continue;
                    }
                    if ((prop.Usage & PropertyUsage.NotPersistent) == PropertyUsage.NotPersistent)
                    {
                        // Entries for properties now flagged NotPersistent are removed. The i--
                        // keeps the index right: removing item 2 sets i to 1, and the loop's i++
                        // moves to the item that slid into position 2.
                        settings.Properties.RemoveAt(i--);
                        continue;
                    }
                    var v = ps.GetPropertyValue(prop);
                    // Values that fail the property's IsValueCorrect check are left unapplied but
                    // stay in the record.
                    if (prop.IsValueCorrect(v))
                    {
                        gyroDevice.Source.SetProperty(prop, v);
                    }
                }
                // Clearing the flag lets OnGyroDevicePropertiesInvalidated start copying device
                // values back into the record.
                settings.PropertiesNotAppliedToDevice = false;
                gyroDevice.InvalidateProperties();
            }
            if (application != DeviceSettingsApplication.AfterChangeMode)
            {
                ApplyToGyroDeviceScreen(settings, gyroDevice.Screen);
            }
        }

        private void ApplyToGyroDeviceScreen(GyroDeviceSettings settings, GyroScreenViewModel screen)
        {
            // Does nothing when the device has no screen or no view was ever stored.
            if (screen != null && settings.Screen != null)
            {
                screen.View = settings.Screen.View;
            }
        }

        private GyroDeviceSettings FindForGyroDevice(GyroDeviceViewModel gyroDevice)
        {
            GyroDeviceSettings result = null;
            // A record matches only when both ModelName and the source's DevicePath are equal. The
            // first match wins, and null means there is none.
            host.AccessSettings(settings => result = settings.FirstOrDefault(s => s.ModelName == gyroDevice.ModelName && s.DevicePath == gyroDevice.Source.DevicePath));
            return result;
        }

        private static GyroDeviceSettings CreateForGyroDevice(GyroDeviceViewModel gyroDevice, DeviceSettingsApplication application)
        {
            var settings = new GyroDeviceSettings
            {
                ModelName = gyroDevice.ModelName,
                DevicePath = gyroDevice.Source.DevicePath,
                IsEnabled = gyroDevice.IsEnabled,
            };
            // In the BeforeChangeMode phase, only ModelName, DevicePath and IsEnabled are
            // captured; other phases also store the current value of every persistent property.
            if (application != DeviceSettingsApplication.BeforeChangeMode)
            {
                var allowedProperties = gyroDevice.Source.AllProperties.Where(p => (p.Usage & PropertyUsage.NotPersistent) != PropertyUsage.NotPersistent);
                foreach (var prop in allowedProperties)
                {
                    var ps = new PropertySettings
                    {
                        Name = prop.Name,
                        Value = gyroDevice.Source.GetProperty(prop),
                    };
                    settings.Properties.Add(ps);
                }
            }
            return settings;
        }
    }
}
