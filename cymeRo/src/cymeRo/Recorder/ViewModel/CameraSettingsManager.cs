/*
 * Keeps per-camera saved settings and live camera view models in step, in both directions.
 * Settings are matched to a camera by device path and model name. ApplyToCamera pushes the stored
 * settings onto a camera, or records a new entry from the camera's current state when none
 * matches. The event handlers attached by StartManagingCamera copy later changes to enabled state,
 * index, screen layout and mirror, and property values back into that entry. Handlers for cameras
 * or screens the host no longer manages unsubscribe themselves when they next fire.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using cymeRo.Base;
using cymeRo.Base.VideoSource;
using cymeRo.Recorder.Settings;
using cytaRia;
using System;

namespace cymeRo.Recorder.ViewModel
{
    /// <summary>
    /// Holds no settings of its own: every lookup and change goes through the host, which owns the
    /// settings list and the set of managed cameras.
    /// </summary>
    class CameraSettingsManager
    {
        static readonly TraceWriter trace = new TraceWriter(typeof(CameraSettingsManager));

        readonly ISettingsManagementHost<CameraViewModel, CameraSettings> host;

        public CameraSettingsManager(ISettingsManagementHost<CameraViewModel, CameraSettings> host)
        {
            this.host = host;
        }

        /// <summary>
        /// Attaches the change handlers; a screen assigned later is attached by
        /// OnCameraScreenChanged instead.
        /// </summary>
        public void StartManagingCamera(CameraViewModel camera)
        {
            camera.PropertyChanged += OnCameraPropertyChanged;
            camera.PropertiesInvalidated += OnCameraPropertiesInvalidated;
            var screen = camera.Screen;
            if (screen != null)
            {
                screen.PropertyChanged += OnVideoScreenPropertyChanged;
            }
        }

        /// <summary>
        /// Detaches exactly what StartManagingCamera attached, using the camera's current screen.
        /// </summary>
        public void StopManagingCamera(CameraViewModel camera)
        {
            camera.PropertyChanged -= OnCameraPropertyChanged;
            camera.PropertiesInvalidated -= OnCameraPropertiesInvalidated;
            var screen = camera.Screen;
            if (screen != null)
            {
                screen.PropertyChanged -= OnVideoScreenPropertyChanged;
            }
        }

        /// <summary>
        /// With no matching entry, nothing is applied to the camera: its current state becomes the
        /// stored settings.
        /// </summary>
        public void ApplyToCamera(CameraViewModel camera, DeviceSettingsApplication application)
        {
            var cameraSettings = FindForCamera(camera);
            if (cameraSettings != null)
            {
                trace.Information($"Found settings for camera '{camera.Source.ModelName}' '{camera.Source.DevicePath}' and '{application}' application type.");

                // A failure while applying is only traced, so a bad stored value does not stop the
                // camera from being managed.
                try
                {
                    ApplyToCamera(camera, cameraSettings, application);
                    trace.Information("Successfully applied settings for camera.");
                }
                catch (Exception ex)
                {
                    trace.Warning(ex, "Failed to apply settings for camera.");
                }
            }
            else
            {
                cameraSettings = CreateForCamera(camera, application);
                host.AccessSettings(settings => settings.Add(cameraSettings));
            }
        }

        /// <summary>
        /// Runs over all managed cameras inside the host's managed-device access.
        /// </summary>
        public void RefreshManagedVideoScreens()
        {
            host.AccessManagedDevices(RefreshManagedVideoScreens);
        }

        /// <summary>
        /// Keeps the matching settings entry up to date as the user changes the camera.
        /// </summary>
        void OnCameraPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var camera = (CameraViewModel)sender;
            // Cleanup is lazy: a camera that has left the host's managed set drops this handler
            // the next time it raises the event.
            if (!host.IsManagingDevice(camera))
            {
                camera.PropertyChanged -= OnCameraPropertyChanged;
                return;
            }

            var cameraSettings = FindForCamera(camera);
            if (cameraSettings == null)
            {
                return;
            }

            switch (e.PropertyName)
            {
                case nameof(camera.IsEnabled):
                    cameraSettings.IsEnabled = camera.IsEnabled;
                    break;
                case nameof(camera.Index):
                    cameraSettings.Index = camera.Index;
                    break;
                case nameof(camera.Screen):
                    OnCameraScreenChanged((CameraViewModel)sender, cameraSettings);
                    break;
            }
        }

        /// <summary>
        /// Pushes stored layout and mirror onto a newly assigned screen, then subscribes so later
        /// screen edits are saved back.
        /// </summary>
        void OnCameraScreenChanged(CameraViewModel camera, CameraSettings settings)
        {
            var screen = camera.Screen;
            if (screen != null)
            {
                ApplyToCameraScreen(settings, screen);
                screen.PropertyChanged += OnVideoScreenPropertyChanged;
            }
        }

        /// <summary>
        /// Copies the camera's current persistent property values into its settings entry, adding
        /// entries for names not yet stored.
        /// </summary>
        void OnCameraPropertiesInvalidated(object sender, System.EventArgs args)
        {
            var camera = (CameraViewModel)sender;
            if (!host.IsManagingDevice(camera))
            {
                camera.PropertiesInvalidated -= OnCameraPropertiesInvalidated;
                return;
            }

            // Values are recorded only when the source is neither in Error nor in Ready status.
            if (camera.Source.Status == VideoSourceStatus.Error || camera.Source.Status == VideoSourceStatus.Ready)
            {
                return;
            }

            var cameraSettings = FindForCamera(camera);
            if (cameraSettings == null)
            {
                return;
            }

            // Here we rely on the fact that camera properties cannot change during camera
            // initialization (otherwise we should modify SaveSettings to save properties).
            if (cameraSettings.PropertiesNotAppliedToCamera)
            {
                return;
            }

            var properties = camera.Source.AllProperties;
            // A property is skipped when its usage includes the NotPersistent flag, even alongside
            // other flags.
            var activeProperties = properties.Where(p => (p.Usage & PropertyUsage.NotPersistent) != PropertyUsage.NotPersistent);
            // The notices come on thread-pool threads, two at once when a property is set just after a mode
            // change: one at a time, or both append the same entries (and break the list).
            lock (cameraSettings)
            foreach (var prop in activeProperties)
            {
                var value = camera.Source.GetProperty(prop);

                // Entries are matched by name; the first entry with that name is updated.
                var ps = cameraSettings.Properties.FirstOrDefault(s => s.Name == prop.Name);
                if (ps == null)
                {
                    cameraSettings.Properties.Add(new PropertySettings {Name = prop.Name, Value = value});
                }
                else
                {
                    ps.Value = value;
                }
            }
        }

        /// <summary>
        /// Saves layout and mirror edits made on a screen into the settings of the managed camera
        /// that owns that screen.
        /// </summary>
        void OnVideoScreenPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            var screen = (VideoScreenViewModel)sender;
            CameraViewModel camera = null;

            host.AccessManagedDevices(managedCameras =>
            {
                camera = managedCameras.Where(c => c.Screen == screen).FirstOrDefault();
            });

            // The screen belongs to no managed camera any more, so it stops reporting to this
            // manager.
            if (camera == null)
            {
                screen.PropertyChanged -= OnVideoScreenPropertyChanged;
                return;
            }

            var cameraSettings = FindForCamera(camera);
            if (cameraSettings == null)
            {
                return;
            }

            switch (args.PropertyName)
            {
                case nameof(screen.Layout):
                    // The screen section is created on the first layout or mirror change, so it
                    // stays null until then.
                    if (cameraSettings.Screen == null)
                    {
                        cameraSettings.Screen = new VideoScreenSettings();
                    }
                    cameraSettings.Screen.Layout = screen.Layout;
                    break;
                case nameof(screen.Mirror):
                    if (cameraSettings.Screen == null)
                    {
                        cameraSettings.Screen = new VideoScreenSettings();
                    }
                    cameraSettings.Screen.Mirror = screen.Mirror;
                    break;
            }
        }

        /// <summary>
        /// Returns the first entry whose device path and model name both equal the camera source's,
        /// or null. The result is only set if AccessSettings runs the delegate before returning.
        /// </summary>
        CameraSettings FindForCamera(CameraViewModel camera)
        {
            CameraSettings result = null;
            host.AccessSettings(
                settings =>
                    result =
                        settings.FirstOrDefault(
                            s => s.DevicePath == camera.Source.DevicePath && s.ModelName == camera.Source.ModelName));

            return result;
        }

        /// <summary>
        /// The application kind splits the work: AfterChangeMode restores only device properties,
        /// while every other kind restores enabled state, index and the screen but no properties.
        /// </summary>
        void ApplyToCamera(CameraViewModel camera, CameraSettings settings, DeviceSettingsApplication application)
        {
            if (application != DeviceSettingsApplication.AfterChangeMode)
            {
                camera.IsEnabled = settings.IsEnabled;
                camera.Index = settings.Index;
            }

            // On camera startup we should not apply properties because the initialization of some
            // of them calls StartDevice->GetProperty->CloseDevice and so on endlessly.
            if (application == DeviceSettingsApplication.AfterChangeMode)
            {
                // The loop indexes by position because entries may be removed while iterating.
                for (var i = 0; i < settings.Properties.Count; ++i)
                {
                    var ps = settings.Properties[i];
                    var prop = camera.Source.AllProperties.FirstOrDefault(p => p.Name == ps.Name);
                    // Stored entries whose property the source does not list are left in place
                    // untouched.
                    if (prop != null)
                    {
                        if ((prop.Usage & PropertyUsage.NotPersistent) == PropertyUsage.NotPersistent)
                        {
                            // Для пробных функций настроек не существует
                            settings.Properties.RemoveAt(i--);
                            continue;
                        }

                        var value = ps.GetPropertyValue(prop);
                        // A stored value is set only if the property accepts it and the source
                        // reports the property as enabled; otherwise the device keeps its current
                        // value.
                        if (prop.IsValueCorrect(value) && camera.Source.IsPropertyEnabled(prop))
                        {
                            camera.Source.SetProperty(prop, value);
                        }
                    }
                }

                // Clearing the flag lets OnCameraPropertiesInvalidated record property values into
                // this entry from now on.
                settings.PropertiesNotAppliedToCamera = false;
                camera.InvalidateProperties();
            }

            if (application != DeviceSettingsApplication.AfterChangeMode)
            {
                ApplyToCameraScreen(settings, camera.Screen);
            }
        }

        /// <summary>
        /// Does nothing when either the screen or the stored screen section is null.
        /// </summary>
        void ApplyToCameraScreen(CameraSettings settings, VideoScreenViewModel screen)
        {
            if (screen != null && settings.Screen != null)
            {
                screen.Mirror = settings.Screen.Mirror;
                screen.Layout = settings.Screen.Layout;
            }
        }

        void RefreshManagedVideoScreens(IEnumerable<CameraViewModel> managedCameras)
        {
            foreach (var c in managedCameras)
            {
                var cs = FindForCamera(c);
                var screen = c.Screen;
                if (screen == null)
                {
                    continue;
                }

                // Unsubscribing while applying keeps the Mirror and Layout assignments from being
                // copied straight back into the settings by OnVideoScreenPropertyChanged.
                screen.PropertyChanged -= OnVideoScreenPropertyChanged;
                ApplyToCameraScreen(cs, screen);
                screen.PropertyChanged += OnVideoScreenPropertyChanged;
            }
        }

        /// <summary>
        /// Builds a new entry from the camera's present state without adding it to the host's list.
        /// </summary>
        CameraSettings CreateForCamera(CameraViewModel camera, DeviceSettingsApplication application)
        {
            var settings = new CameraSettings
            {
                DevicePath = camera.Source.DevicePath,
                ModelName = camera.Source.ModelName,
                IsEnabled = camera.IsEnabled,
                Index = camera.Index
            };

            // With ExceptProperties the entry starts with no property values; every other
            // application kind snapshots all persistent properties.
            if (application != DeviceSettingsApplication.ExceptProperties)
            {
                var properties = camera.Source.AllProperties;
                var activeProperties = properties.Where(p => (p.Usage & PropertyUsage.NotPersistent) != PropertyUsage.NotPersistent);
                foreach (var prop in activeProperties)
                {
                    settings.Properties.Add(new PropertySettings
                    {
                        Name = prop.Name,
                        Value = camera.Source.GetProperty(prop)
                    });
                }
            }

            return settings;
        }
    }
}
