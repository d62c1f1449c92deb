using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Serialization;
using cymeRo.Recorder.Settings;
using cymeRo.ViewModel;
using cytaRia;
using zalleLixDepthSensorCalibration;

namespace cymeRo.Recorder.ViewModel
{
    /// <summary>
    /// The recorder module. Entering it starts a session with the devices chosen in the device
    /// list; it then goes through its stages: setup, background, record. Leaving it (not while
    /// recording) stops the session. Its settings are kept across runs: saved, when changed, as it
    /// is left and as the program exits.
    /// </summary>
    internal sealed class RecorderViewModel : ModuleViewModelBase, IDisposable
    {
        private static readonly TraceWriter trace = new TraceWriter(typeof(RecorderViewModel));
        private readonly DeviceListViewModel devices;
        private readonly RecorderSettings settings = LoadSettings();
        private readonly RecorderSession recorderSession = new RecorderSession();
        private readonly RecordingSession3 recorderManager = new RecordingSession3();
        private readonly BundleSourceController backgroundManager = new BundleSourceController();
        private readonly SetupStageViewModel setup;
        private readonly BackgroundStageViewModel background;
        private readonly RecordStageViewModel record;
        private RecorderStage currentStage;
        private Task sessionTask = Task.CompletedTask;
        private bool hideBackground;

        public RecorderViewModel(DeviceListViewModel devices)
        {
            this.devices = devices;
            this.setup = new SetupStageViewModel(devices, this.settings, this.recorderSession);
            this.background = new BackgroundStageViewModel(this.settings, this.backgroundManager, this.recorderManager, this.recorderSession);
            this.record = new RecordStageViewModel(this.settings, this.recorderManager, this.backgroundManager);
        }

        public void Dispose()
        {
            this.recorderSession.Dispose();
            this.recorderManager.Dispose();
            this.SaveSettings();
        }

        /// <summary>
        /// The settings' file, in the user's local application data, in the program's folder.
        /// </summary>
        internal static string SettingsFileName => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            ServiceLocator.GetRequiredService<IAppInfo>().GetProductName(), "RecorderSettings.xml");

        /// <summary>
        /// The settings saved last; the defaults when there are none or they can't be read.
        /// </summary>
        private static RecorderSettings LoadSettings()
        {
            try
            {
                using (var stream = File.OpenRead(SettingsFileName))
                {
                    var settings = (RecorderSettings)new XmlSerializer(typeof(RecorderSettings)).Deserialize(stream);
                    settings.MarkAsNonModified();
                    return settings;
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is InvalidOperationException)
            {
                trace.Information(ex, "No recorder settings read: the defaults are taken.");
                return new RecorderSettings();
            }
        }

        /// <summary>
        /// Saves the settings if they changed. A device property whose value is an enumeration
        /// member is kept as its number (the serializer knows no device's enumerations), which
        /// applying the settings matches to the member again.
        /// </summary>
        private void SaveSettings()
        {
            if (!this.settings.IsModified)
                return;
            foreach (var property in this.settings.Cameras.SelectMany(c => c.Properties).Concat(this.settings.GyroDevices.SelectMany(g => g.Properties)))
            {
                if (property.Value is Enum)
                    property.Value = Convert.ChangeType(property.Value, Enum.GetUnderlyingType(property.Value.GetType()));
            }
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(SettingsFileName));
                using (var stream = File.Create(SettingsFileName))
                    new XmlSerializer(typeof(RecorderSettings)).Serialize(stream, this.settings);
                this.settings.MarkAsNonModified();
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                trace.Warning(ex);
            }
        }

        public override IEnumerable<string> ResourceNamesForRibbonTabs =>
            new[] { Views.ResourceKeys.ResourceKey1, Views.ResourceKeys.ResourceKey2, Views.ResourceKeys.ResourceKey3, Views.ResourceKeys.ResourceKey4 };

        public DeviceListViewModel Devices => this.devices;

        public SetupStageViewModel Setup => this.setup;

        public BackgroundStageViewModel Background => this.background;

        public RecordStageViewModel Record => this.record;

        public StageViewModelBase CurrentStageViewModel => this.GetStage(this.currentStage);

        private StageViewModelBase GetStage(RecorderStage stage) =>
            stage == RecorderStage.Setup ? this.setup : stage == RecorderStage.Background ? this.background : this.record;

        /// <summary>
        /// Only the current stage is active; the stage left is told where the recorder goes, the
        /// stage entered where it comes from.
        /// </summary>
        public RecorderStage CurrentStage
        {
            get { return this.currentStage; }
            set
            {
                var previous = this.currentStage;
                if (previous == value && this.GetStage(value).IsActive)
                    return;
                this.GetStage(previous).OnLeave(value);
                this.GetStage(previous).IsActive = false;
                this.currentStage = value;
                this.GetStage(value).IsActive = this.IsActive;
                this.GetStage(value).OnEnter(previous);
                this.OnPropertiesChanged(nameof(this.CurrentStage), nameof(this.CurrentStageViewModel));
            }
        }

        /// <summary>
        /// Whether the screens hide the background (show it subtracted) while recording.
        /// </summary>
        public bool HideBackground
        {
            get { return this.hideBackground; }
            set { this.SetPropertyValue(value, ref this.hideBackground); }
        }

        public event EventHandler<CalibrationEventArgs> ShowCalibrationWizard;

        /// <summary>
        /// Setting up a controller of the session is calibrating it.
        /// </summary>
        private void OnGyroSetupRequested(object sender, EventArgs e)
        {
            this.ShowCalibrationWizard?.Invoke(this, new CalibrationEventArgs((GyroDeviceViewModel)sender));
        }

        /// <summary>
        /// The F5 key: starts recording (going to the record stage) or stops it. False when the
        /// recorder isn't the active module.
        /// </summary>
        public bool ToggleStartStop()
        {
            if (!this.IsActive)
                return false;
            this.CurrentStage = RecorderStage.Record;
            if (this.record.IsRecording)
                _ = this.record.StopRecordingAsync(false);
            else
                _ = this.StartRecordingAsync();
            return true;
        }

        private async Task StartRecordingAsync()
        {
            if (this.hideBackground)
                this.recorderSession.GetVideoBundle()?.SetAllFlags(true);
            await this.record.StartRecordingAsync(false, false);
        }

        /// <summary>
        /// Completes once the session's devices stream (the session started when the recorder was
        /// entered); a session that failed to start throws here.
        /// </summary>
        public Task WaitTillDevicesAreStreamingAsync() => this.sessionTask;

        protected override void OnActivating()
        {
            base.OnActivating();
            this.sessionTask = this.StartSessionAsync();
        }

        private async Task StartSessionAsync()
        {
            await this.sessionTask.ContinueWith(t => { });
            await this.recorderSession.StartAsync(
                this.devices.EnabledCameras.OrderBy(c => c.Index).Select(c => c.Source).ToArray(),
                this.devices.EnabledGyroDevices.OrderBy(g => g.Index).Select(g => g.Source).ToArray(),
                this.devices.AvailableMicrophones.Where(m => m.IsEnabled).Select(m => m.Source).ToArray(),
                ChannelConfiguration.GetPipelineFactory(),
                (VideoRotation)this.settings.VideoRotationDegrees);
            var bundleInfo = this.recorderSession.GetBundleInfo();
            this.recorderManager.SetSourceBundle(bundleInfo);
            this.backgroundManager.SetBundleInfo(bundleInfo);
            this.recorderSession.GetSoundBundle().SetStreamingSource(this.recorderSession.GetSoundBundle().EnumerateSources().FirstOrDefault());
            this.setup.OnSessionStarted();
            foreach (var gyro in this.devices.EnabledGyroDevices)
                gyro.SetupRequested += this.OnGyroSetupRequested;
            this.CurrentStage = RecorderStage.Setup;
        }

        /// <summary>
        /// The recorder can't be left while it records.
        /// </summary>
        protected override void OnDeactivating(CancelEventArgs args)
        {
            base.OnDeactivating(args);
            if (this.record.IsRecording)
            {
                args.Cancel = true;
                return;
            }
            this.GetStage(this.currentStage).IsActive = false;
            this.sessionTask = this.StopSessionAsync();
        }

        private async Task StopSessionAsync()
        {
            await this.sessionTask.ContinueWith(t => { });
            this.setup.OnSessionStopping();
            foreach (var gyro in this.devices.AvailableGyroDevices)
                gyro.SetupRequested -= this.OnGyroSetupRequested;
            this.recorderManager.SetFrameSources(null);
            this.recorderManager.SetSourceBundle(null);
            this.backgroundManager.SetBundleInfo(null);
            await this.recorderSession.StopAsync();
            this.SaveSettings();
        }
    }
}
