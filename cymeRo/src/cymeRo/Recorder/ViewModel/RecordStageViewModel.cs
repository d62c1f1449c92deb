using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using cytaRia;
using cymeRo.Core;
using cymeRo.Recorder.Settings;
using cymeRo.ViewModel;

namespace cymeRo.Recorder.ViewModel
{
    /// <summary>
    /// The recorder's last stage: records the session's devices, with the evaluated backgrounds,
    /// into the destination file, and shows the results when recording stops. The connected slaves
    /// record with it; it holds the live mode.
    /// </summary>
    internal sealed class RecordStageViewModel : StageViewModelBase, ILiveModeManager
    {
        private static readonly TraceWriter trace = new TraceWriter(typeof(RecordStageViewModel));

        private readonly RecorderSettings settings;
        private readonly RecordingSession3 recorderManager;
        private readonly DistributedRecordingViewModel distributedRecording;
        private RecordingSession session;
        private bool isRecording;
        private LiveModeViewModel liveMode;

        public RecordStageViewModel(RecorderSettings settings, RecordingSession3 recorderManager, BundleSourceController backgroundManager)
        {
            this.settings = settings;
            this.recorderManager = recorderManager;
            this.distributedRecording = new DistributedRecordingViewModel(recorderManager, backgroundManager, new SlaveConnectionManager(), this) { CanChangeStatus = true };
            this.recorderManager.ColorCompressionMethod = settings.ColorCompressionMethod;
            this.recorderManager.DepthCompressionMethod = settings.DepthCompressionMethod;
            this.recorderManager.JpegQuality = settings.JpegQuality;
            if (!string.IsNullOrEmpty(settings.OutputFolder))
                this.recorderManager.SetDestinationDirectory(settings.OutputFolder);
            this.recorderManager.AddRecordingProgress((sender, e) => ViewModelHelper.BeginInvokeOnMainThread(() => this.OnPropertyChanged(nameof(this.PerformanceIssues))));
        }

        public bool IsRecording
        {
            get { return this.isRecording; }
            private set
            {
                if (this.SetPropertyValue(value, ref this.isRecording))
                    this.distributedRecording.CanChangeStatus = !value;
            }
        }

        public DistributedRecordingViewModel DistributedRecording => this.distributedRecording;

        /// <summary>
        /// The live broadcast while this machine is in live mode, else null.
        /// </summary>
        public LiveModeViewModel LiveMode
        {
            get { return this.liveMode; }
            private set
            {
                if (this.SetPropertyValue(value, ref this.liveMode))
                    this.IsInLiveModeChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public bool IsInLiveMode => this.liveMode != null;

        /// <summary>
        /// Why live mode can't be entered, else null: without the session's frame sources (the
        /// backgrounds evaluated) its validation refuses, with this text.
        /// </summary>
        public string EnterLiveModeDisableReason =>
            this.recorderManager.GetFrameSources() == null ? EncryptedResourceLoader.GetString(382286258) : null;

        public event EventHandler IsInLiveModeChanged;

        /// <summary>
        /// Enters live mode of its own (not as a master's slave); false when it can't advertise.
        /// </summary>
        public bool EnterLiveMode() => this.EnterLiveMode(null, null, null);

        void ILiveModeManager.EnterLiveMode(Guid parentLiveAdvertisingId, int orderIndexAmongSiblings, IChronometer syncedWithMasterChronometer)
        {
            this.EnterLiveMode(parentLiveAdvertisingId, orderIndexAmongSiblings, syncedWithMasterChronometer);
        }

        public void ExitLiveMode() => this.liveMode?.ExitMode(true);

        private bool EnterLiveMode(Guid? parentLiveAdvertisingId, int? orderIndexAmongSiblings, IChronometer masterChronometer)
        {
            var live = new LiveModeViewModel(this.recorderManager, this.distributedRecording, parentLiveAdvertisingId, orderIndexAmongSiblings, masterChronometer);
            // As with the slave mode, only an explicit false is a failure.
            if (live.StartAdvertising() == false)
            {
                live.ExitMode(true);
                return false;
            }
            live.Exited += (sender, e) => this.LiveMode = null;
            this.LiveMode = live;
            return true;
        }

        /// <summary>
        /// Seconds between the start command and the start of recording.
        /// </summary>
        public int RecordingDelay
        {
            get { return this.settings.RecordDelay; }
            set
            {
                if (value < 0)
                    throw new ArgumentOutOfRangeException(nameof(this.RecordingDelay));
                this.settings.RecordDelay = value;
                this.OnPropertyChanged(nameof(this.RecordingDelay));
            }
        }

        /// <summary>
        /// The file recorded next; its folder is kept as the recorder's output folder.
        /// </summary>
        public string DestinationFileName
        {
            get { return this.recorderManager.DestinationFileName; }
            set
            {
                this.recorderManager.DestinationFileName = value;
                this.settings.OutputFolder = this.recorderManager.GetTargetDirectory();
                this.OnPropertyChanged(nameof(this.DestinationFileName));
            }
        }

        public IEnumerable<KeyValuePair<CompressionMethod, string>> ColorCompressionMethodList => CompressionMethods(m => !m.IsDepth);

        public IEnumerable<KeyValuePair<CompressionMethod, string>> DepthCompressionMethodList => CompressionMethods(m => m.IsDepth);

        /// <summary>
        /// The methods every channel of the kind supports in the session's video mode.
        /// </summary>
        private IEnumerable<KeyValuePair<CompressionMethod, string>> CompressionMethods(Func<cymeRo.Base.VideoSource.ChannelDescriptor, bool> kind)
        {
            var channels = this.recorderManager.GetSourceBundle()?.VideoMode?
                .SelectMany(m => new[] { m.PrimaryChannelDescriptor, m.SecondaryChannelDescriptor })
                .Where(c => c != null && kind(c)).ToArray();
            if (channels == null || channels.Length == 0)
                return Enumerable.Empty<KeyValuePair<CompressionMethod, string>>();
            return channels.Select(c => (IEnumerable<CompressionMethod>)VideoFormatHandler.ForFormat(c.Format).GetCompressionMethods())
                .Aggregate((a, b) => a.Intersect(b))
                .Select(m => new KeyValuePair<CompressionMethod, string>(m, m.ToString()));
        }

        public CompressionMethod ColorCompressionMethod
        {
            get { return this.recorderManager.ColorCompressionMethod; }
            set
            {
                this.recorderManager.ColorCompressionMethod = value;
                this.settings.ColorCompressionMethod = value;
                this.OnPropertyChanged(nameof(this.ColorCompressionMethod));
            }
        }

        public CompressionMethod DepthCompressionMethod
        {
            get { return this.recorderManager.DepthCompressionMethod; }
            set
            {
                this.recorderManager.DepthCompressionMethod = value;
                this.settings.DepthCompressionMethod = value;
                this.OnPropertyChanged(nameof(this.DepthCompressionMethod));
            }
        }

        public int JpegQuality
        {
            get { return this.recorderManager.JpegQuality; }
            set
            {
                if (value < CompressionOptions.MinJpegQuality || value > CompressionOptions.MaxJpegQuality)
                    throw new ArgumentOutOfRangeException(nameof(this.JpegQuality));
                this.recorderManager.JpegQuality = value;
                this.settings.JpegQuality = value;
                this.OnPropertyChanged(nameof(this.JpegQuality));
            }
        }

        public event EventHandler<RecordingStartedEventArgs> RecordingStarted;

        public event EventHandler<RecordingStoppedEventArgs> RecordingStopped;

        /// <summary>
        /// Checks that recording can start (backgrounds evaluated, file, frame rate, disk space),
        /// prepares the file and starts recording after the delay. silentUI is for callers without
        /// a user: a refused or failed start throws the recorder's message instead of asking or
        /// showing it; forceStart records even when the frame rate is too low.
        /// </summary>
        public async Task StartRecordingAsync(bool silentUI, bool forceStart)
        {
            if (this.session != null)
                return;
            // Without chosen devices (no video mode) or evaluated backgrounds no recording session can
            // be made: the recorder refuses as its validation does when the backgrounds are missing.
            if (!this.recorderManager.IsSessionActive())
            {
                if (silentUI)
                    throw new ApplicationException(EncryptedResourceLoader.GetString(382286258));
                ViewModelHelper.SafeShowError(null, EncryptedResourceLoader.GetString(382286258));
                return;
            }
            var newSession = new RecordingSession(this.recorderManager, this.distributedRecording.OrderedSlaveClients, this.distributedRecording.MasterChronometer, false);
            try
            {
                if (!newSession.TryValidateRecording(silentUI, forceStart))
                {
                    newSession.Dispose();
                    return;
                }
                this.session = newSession;
                this.IsRecording = true;
                newSession.AddRecordingErrorHandler(this.OnRecordingError);
                await Task.Run(() => newSession.DownloadAll());
                await Task.Delay(TimeSpan.FromSeconds(this.RecordingDelay));
                await Task.Run(() => newSession.RunRecording());
                this.RecordingStarted?.Invoke(this, new RecordingStartedEventArgs(newSession.GetOutputPath(), DateTime.Now));
            }
            catch (ApplicationException ex)
            {
                trace.Warning(ex);
                newSession.Dispose();
                this.session = null;
                this.IsRecording = false;
                if (silentUI)
                    throw;
                ViewModelHelper.SafeShowError(null, ex.Message);
            }
        }

        /// <summary>
        /// Stops recording and writes the statistics.
        /// </summary>
        public async Task StopRecordingAsync(bool silentUI)
        {
            var stopped = this.session;
            if (stopped == null)
                return;
            this.session = null;
            string errorMessage = null;
            try
            {
                await Task.Run(() => stopped.CollectResults());
            }
            catch (ApplicationException ex)
            {
                trace.Warning(ex);
                errorMessage = ex.Message;
            }
            finally
            {
                stopped.RemoveRecordingErrorHandler(this.OnRecordingError);
                stopped.Dispose();
                this.IsRecording = false;
            }
            this.RecordingStopped?.Invoke(this, new RecordingStoppedEventArgs(stopped.GetLastRecordingArgs(), errorMessage, stopped.GetResults()));
            // The results window; a recording without errors joins the home page's recent records.
            // With slaves, the results download their recordings and merge them with this one.
            if (stopped.HasSlaves())
            {
                var distributedResults = new DistributedRecordingResultsViewModel(stopped, errorMessage);
                distributedResults.Init();
                if (!silentUI)
                    distributedResults.OpenView();
                return;
            }
            var results = new RecordingResultsViewModel(stopped, errorMessage);
            results.Init();
            if (!silentUI)
                results.OpenView();
        }

        /// <summary>
        /// A recording that fails stops, and its results tell why.
        /// </summary>
        private void OnRecordingError(object sender, RecordingSession.RecordingErrorEventArgs e)
        {
            ViewModelHelper.BeginInvokeOnMainThread(() => this.StopRecordingAsync(false));
        }

        /// <summary>
        /// The screens of the session's cameras whose rate falls behind their mode's or that lose
        /// frames, as their statistics tell (the record stage's banner lists them, with a link to
        /// the settings); told again at each progress report of the recording.
        /// </summary>
        public string[] PerformanceIssues
        {
            get
            {
                var bundle = this.recorderManager.GetSourceBundle();
                if (bundle == null)
                    return new string[0];
                return bundle.GetVideoPanelScreens()
                    .Zip(bundle.GetVideoSourceStatistics(), (screen, statistics) => new { screen.Name, Camera = new VideoStatisticsViewModel(statistics, bundle.GetVideoSource(screen)) })
                    .Where(c => c.Camera.IsAttentionNeededToFramesPerSecond || c.Camera.IsAttentionNeededToFrameDropsPerSecond || c.Camera.IsAttentionNeededToBadFramesPerSecond)
                    .Select(c => c.Name)
                    .ToArray();
            }
        }
    }
}
