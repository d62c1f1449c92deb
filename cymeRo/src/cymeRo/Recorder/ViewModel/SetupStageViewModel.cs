using System;
using System.Collections.Generic;
using System.Linq;
using cymeRo.Base;
using cymeRo.Base.SoundSource;
using cymeRo.Base.VideoSource;
using cymeRo.Recorder.Bundles;
using cymeRo.Recorder.Rendering;
using cymeRo.Recorder.Settings;
using zalleLixDepthSensorCalibration;
using zensaNix.ValueConverters;
using zensaNix.VideoPanel;

namespace cymeRo.Recorder.ViewModel
{
    /// <summary>
    /// The recorder's first stage: the chosen devices stream in the chosen video mode and
    /// orientation, their screens can be reordered, and their settings are kept in the recorder's
    /// settings (restored for a known device, saved when changed).
    /// </summary>
    internal sealed class SetupStageViewModel : StageViewModelBase, ISettingsManagementHost<CameraViewModel, CameraSettings>,
        ISettingsManagementHost<MicrophoneViewModel, SoundSettings>, ISettingsManagementHost<GyroDeviceViewModel, GyroDeviceSettings>
    {
        private readonly DeviceListViewModel devices;
        private readonly RecorderSettings settings;
        private readonly RecorderSession recorderSession;
        private readonly CameraSettingsManager cameraSettingsManager;
        private readonly MicrophoneSettingsManager microphoneSettingsManager;
        private readonly GyroDeviceSettingsManager gyroDeviceSettingsManager;
        private readonly HashSet<IDeviceViewModel> knownDevices = new HashSet<IDeviceViewModel>();
        private IEnumerable<GlobalPropertyViewModel> globalDeviceProperties = Array.Empty<GlobalPropertyViewModel>();

        public SetupStageViewModel(DeviceListViewModel devices, RecorderSettings settings, RecorderSession recorderSession)
        {
            this.devices = devices;
            this.settings = settings;
            this.recorderSession = recorderSession;
            this.cameraSettingsManager = new CameraSettingsManager(this);
            this.microphoneSettingsManager = new MicrophoneSettingsManager(this);
            this.gyroDeviceSettingsManager = new GyroDeviceSettingsManager(this);
            this.devices.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == nameof(DeviceListViewModel.AvailableDevices))
                    this.ManageNewDevices();
            };
        }

        public DeviceListViewModel Devices => this.devices;

        /// <summary>
        /// Devices seen for the first time get the settings saved for them (all but their
        /// properties); a device not seen before gets its settings created. The saved microphone
        /// is chosen again. Devices no longer listed are no longer managed.
        /// </summary>
        private void ManageNewDevices()
        {
            foreach (var device in this.knownDevices.Except(this.devices.AvailableDevices).ToArray())
            {
                this.knownDevices.Remove(device);
                if (device is CameraViewModel camera)
                    this.cameraSettingsManager.StopManagingCamera(camera);
                else if (device is GyroDeviceViewModel gyro)
                    this.gyroDeviceSettingsManager.StopManagingGyroDevice(gyro);
                else if (device is MicrophoneViewModel microphone)
                    this.microphoneSettingsManager.StopManagingMicrophone(microphone);
            }
            foreach (var camera in this.devices.AvailableCameras.Where(c => this.knownDevices.Add(c)))
            {
                this.cameraSettingsManager.ApplyToCamera(camera, DeviceSettingsApplication.ExceptProperties);
                this.cameraSettingsManager.StartManagingCamera(camera);
            }
            foreach (var gyro in this.devices.AvailableGyroDevices.Where(g => this.knownDevices.Add(g)))
            {
                this.gyroDeviceSettingsManager.ApplyToGyroDevice(gyro, DeviceSettingsApplication.BeforeChangeMode);
                this.gyroDeviceSettingsManager.StartManagingGyroDevice(gyro);
            }
            var microphones = this.devices.AvailableMicrophones.Where(m => this.knownDevices.Add(m)).ToArray();
            this.microphoneSettingsManager.ApplyToMicrophones(microphones);
            foreach (var microphone in microphones)
                this.microphoneSettingsManager.StartManagingMicrophone(microphone);
        }

        /// <summary>
        /// The session streams: every chosen camera gets its screen and statistics, the video mode
        /// is chosen (so the cameras start) and the cameras' saved properties are applied, as are
        /// the controllers' and the microphone's saved mode.
        /// </summary>
        public void OnSessionStarted()
        {
            var videoBundle = this.recorderSession.GetVideoBundle();
            foreach (var camera in this.devices.EnabledCameras)
            {
                var host = videoBundle.Items.SingleOrDefault(i => i.GetVideoSource() == camera.Source);
                if (host == null)
                    continue;
                host.Screen.Tag = camera;
                camera.Screen = new VideoScreenViewModel(host.Screen, camera.Source);
                camera.Statistics = new VideoStatisticsViewModel(host.Statistics, camera.Source);
            }
            var gyroBundle = this.recorderSession.GetGyroBundle();
            foreach (var gyro in this.devices.EnabledGyroDevices)
            {
                this.gyroDeviceSettingsManager.ApplyToGyroDevice(gyro, DeviceSettingsApplication.AfterChangeMode);
                var screen = gyroBundle.GetScreens().SingleOrDefault(s => gyroBundle.FindSourceForScreen(s) == gyro.Source);
                if (screen == null)
                    continue;
                screen.Tag = gyro;
                gyro.Screen = new GyroScreenViewModel(screen);
            }
            var soundMode = this.settings.Sound?.GetSoundMode();
            if (soundMode != null)
                this.recorderSession.GetSoundBundle().SetMode(soundMode);
            this.VideoScreens = videoBundle.GetScreens().Concat(gyroBundle.GetScreens()).ToArray();
            this.SelectedVideoMode = videoBundle.GetModes().FirstOrDefault(m => m.Equals(this.SavedVideoMode())) ?? videoBundle.GetCombinedMode();
            if (this.SelectedVideoMode != null)
                this.recorderSession.GetBundleInfo().ApplyRenderingRate(RenderingRate.Best);
            this.globalDeviceProperties = this.devices.EnabledCameras
                .SelectMany(c => c.Source.AllProperties)
                .Where(p => (p.Usage & PropertyUsage.Global) == PropertyUsage.Global)
                .Distinct()
                .Select(p => new GlobalPropertyViewModel(this.devices.EnabledCameras, p))
                .ToArray();
            this.OnPropertiesChanged(nameof(this.SupportedVideoModes), nameof(this.SelectedSoundMode), nameof(this.GlobalDeviceProperties), nameof(this.HasAnyGlobalDeviceProperties), nameof(this.CanDragVideoScreens));
        }

        public void OnSessionStopping()
        {
            foreach (var camera in this.devices.EnabledCameras)
            {
                camera.Screen = null;
                camera.Statistics = null;
            }
            foreach (var gyro in this.devices.EnabledGyroDevices)
                gyro.Screen = null;
            this.VideoScreens = Array.Empty<VideoPanelScreen>();
        }

        private CompoundVideoMode SavedVideoMode()
        {
            return this.settings.VideoMode == null ? null : new CompoundVideoMode(this.settings.VideoMode.Select(m => m.ToVideoMode()));
        }

        public IEnumerable<Tuple<CompoundVideoMode, string>> SupportedVideoModes =>
            this.recorderSession.GetVideoBundle()?.GetModes().Select(m => Tuple.Create(m, m.ToString())) ?? Enumerable.Empty<Tuple<CompoundVideoMode, string>>();

        /// <summary>
        /// Choosing a mode restarts the cameras in it; their saved properties are applied again,
        /// since a camera takes its defaults when it starts.
        /// </summary>
        public CompoundVideoMode SelectedVideoMode
        {
            get { return this.recorderSession.GetVideoBundle()?.GetSelectedMode(); }
            set
            {
                var videoBundle = this.recorderSession.GetVideoBundle();
                if (value == null || videoBundle == null || value == videoBundle.GetSelectedMode())
                    return;
                videoBundle.SelectMode(value);
                this.settings.VideoMode = value.Select(m => VideoModeSettings.FromVideoMode(m)).ToArray();
                foreach (var camera in this.devices.EnabledCameras)
                    this.cameraSettingsManager.ApplyToCamera(camera, DeviceSettingsApplication.AfterChangeMode);
                this.OnPropertyChanged(nameof(this.SelectedVideoMode));
            }
        }

        public IEnumerable<Tuple<VideoRotation, string>> SupportedVideoOrientations =>
            Enum.GetValues(typeof(VideoRotation)).Cast<VideoRotation>().Select(r => Tuple.Create(r, r.ToString()));

        public VideoRotation VideoOrientation
        {
            get { return (VideoRotation)this.settings.VideoRotationDegrees; }
            set
            {
                this.settings.VideoRotationDegrees = VideoRotationExtensions.ToDegrees(value);
                var videoBundle = this.recorderSession.GetVideoBundle();
                if (videoBundle != null)
                    videoBundle.VideoOrientation = value;
                this.OnPropertyChanged(nameof(this.VideoOrientation));
            }
        }

        /// <summary>
        /// The microphone the session streams (the first one chosen), or null.
        /// </summary>
        public MicrophoneViewModel SelectedMicrophone =>
            this.devices.AvailableMicrophones.FirstOrDefault(m => m.Source == this.recorderSession.GetSoundBundle()?.GetStreamingSource());

        public bool IsMicrophoneSelected => this.SelectedMicrophone != null;

        public IEnumerable<SoundMode> SoundModeList => this.SelectedMicrophone?.Source.SupportedModes ?? Enumerable.Empty<SoundMode>();

        /// <summary>
        /// The microphone streams in the mode chosen (one it doesn't support leaves its mode),
        /// which is kept in the settings.
        /// </summary>
        public SoundMode SelectedSoundMode
        {
            get { return this.recorderSession.GetSoundBundle()?.GetMode(); }
            set
            {
                this.recorderSession.GetSoundBundle()?.SetMode(value);
                this.MicrophoneSettings.SetSoundMode(this.SelectedSoundMode);
                this.OnPropertyChanged(nameof(this.SelectedSoundMode));
            }
        }

        private IEnumerable<VideoScreenViewModel> CameraScreens => this.devices.EnabledCameras.Select(c => c.Screen).Where(s => s != null);

        /// <summary>
        /// The layouts every camera's screen can take.
        /// </summary>
        public IEnumerable<KeyValuePair<VideoScreenLayout, string>> AvailableVideoLayouts =>
            this.CameraScreens.Aggregate(Enum.GetValues(typeof(VideoScreenLayout)).Cast<VideoScreenLayout>(), (layouts, screen) => layouts.Intersect(screen.AvailableLayouts)).ConvertValues();

        /// <summary>
        /// The first camera screen's layout (null without one); setting it sets every camera screen's.
        /// </summary>
        public VideoScreenLayout? SelectedVideoLayout
        {
            get { return this.CameraScreens.Select(screen => (VideoScreenLayout?)screen.Layout).FirstOrDefault(); }
            set
            {
                if (value == null)
                    return;
                foreach (var screen in this.CameraScreens)
                    screen.Layout = value.Value;
                this.OnPropertyChanged(nameof(this.SelectedVideoLayout));
            }
        }

        public IEnumerable<GlobalPropertyViewModel> GlobalDeviceProperties => this.globalDeviceProperties;

        public bool HasAnyGlobalDeviceProperties => this.globalDeviceProperties.Any();

        public bool CanDragVideoScreens => this.VideoScreens.Skip(1).Any();

        /// <summary>
        /// A screen dropped on another takes its place: the cameras are numbered in the new order.
        /// </summary>
        public void DropVideoScreen(VideoPanelScreen source, VideoPanelScreen target)
        {
            var order = this.devices.EnabledCameras.OrderBy(c => c.Index).ToList();
            var moved = order.SingleOrDefault(c => c.Screen?.Screen == source);
            var place = order.SingleOrDefault(c => c.Screen?.Screen == target);
            if (moved == null || place == null || moved == place)
                return;
            order.Remove(moved);
            order.Insert(order.IndexOf(place) + (moved.Index < place.Index ? 1 : 0), moved);
            for (var i = 0; i < order.Count; i++)
                order[i].Index = i;
            var videoBundle = this.recorderSession.GetVideoBundle();
            videoBundle.Reorder(videoBundle.Items.Select(h => order.FindIndex(c => c.Source == h.GetVideoSource())));
            this.VideoScreens = videoBundle.GetScreens().Concat(this.recorderSession.GetGyroBundle().GetScreens()).ToArray();
        }

        public bool IsManagingDevice(CameraViewModel device) => this.devices.AvailableCameras.Contains(device);

        public void AccessManagedDevices(Action<IEnumerable<CameraViewModel>> action) => action(this.devices.AvailableCameras);

        public void AccessSettings(Action<ICollection<CameraSettings>> action) => action(this.settings.Cameras);

        /// <summary>
        /// The microphone's settings, made when first needed.
        /// </summary>
        private SoundSettings MicrophoneSettings => this.settings.Sound ?? (this.settings.Sound = new SoundSettings());

        bool ISettingsManagementHost<MicrophoneViewModel, SoundSettings>.IsManagingDevice(MicrophoneViewModel device) => this.devices.AvailableMicrophones.Contains(device);

        void ISettingsManagementHost<MicrophoneViewModel, SoundSettings>.AccessManagedDevices(Action<IEnumerable<MicrophoneViewModel>> action) => action(this.devices.AvailableMicrophones);

        void ISettingsManagementHost<MicrophoneViewModel, SoundSettings>.AccessSettings(Action<ICollection<SoundSettings>> action) => action(new[] { this.MicrophoneSettings });

        bool ISettingsManagementHost<GyroDeviceViewModel, GyroDeviceSettings>.IsManagingDevice(GyroDeviceViewModel device) => this.devices.AvailableGyroDevices.Contains(device);

        void ISettingsManagementHost<GyroDeviceViewModel, GyroDeviceSettings>.AccessManagedDevices(Action<IEnumerable<GyroDeviceViewModel>> action) => action(this.devices.AvailableGyroDevices);

        void ISettingsManagementHost<GyroDeviceViewModel, GyroDeviceSettings>.AccessSettings(Action<ICollection<GyroDeviceSettings>> action) => action(this.settings.GyroDevices);
    }
}
