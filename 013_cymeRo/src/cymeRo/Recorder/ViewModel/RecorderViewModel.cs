using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using cymeRo.Recorder.Settings;
using cymeRo.ViewModel;
using zalleLixDepthSensorCalibration;

namespace cymeRo.Recorder.ViewModel
{
    /// <summary>
    /// The recorder module. Entering it starts a session with the devices chosen in the device
    /// list; it then goes through its stages: setup, background, record. Leaving it (not while
    /// recording) stops the session.
    /// </summary>
    internal sealed class RecorderViewModel : ModuleViewModelBase, IDisposable
    {
        private readonly DeviceListViewModel devices;
        private readonly RecorderSettings settings = new RecorderSettings();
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
        }

        public override IEnumerable<string> ResourceNamesForRibbonTabs =>
            new[] { Views.ResourceKeys.ResourceKey1, Views.ResourceKeys.ResourceKey2, Views.ResourceKeys.ResourceKey3, Views.ResourceKeys.ResourceKey4 };

        public DeviceListViewModel Devices => this.devices;

        public SetupStageViewModel Setup => this.setup;

        public BackgroundStageViewModel Background => this.background;

        public RecordStageViewModel Record => this.record;

        public StageViewModelBase CurrentStageViewModel => this.GetStage(this.currentStage);

        private StageViewModelBase GetStage(RecorderStage stage) =>
            stage == RecorderStage.Setup ? (StageViewModelBase)this.setup : stage == RecorderStage.Background ? this.background : this.record;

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
        }
    }
}
