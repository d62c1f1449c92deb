using System;
using System.Threading;
using System.Threading.Tasks;
using cymeRo.Recorder.Bundles;
using cymeRo.Recorder.Rendering;
using cymeRo.Recorder.Settings;
using cymeRo.ViewModel;

namespace cymeRo.Recorder.ViewModel
{
    /// <summary>
    /// The recorder's second stage: after a delay the background of every camera is evaluated for
    /// a while; the evaluated backgrounds are what the recording subtracts and stores.
    /// </summary>
    internal sealed class BackgroundStageViewModel : StageViewModelBase
    {
        private readonly RecorderSettings settings;
        private readonly BundleSourceController backgroundManager;
        private readonly RecordingSession3 recorderManager;
        private readonly RecorderSession recorderSession;
        private bool isEvaluating;

        public BackgroundStageViewModel(RecorderSettings settings, BundleSourceController backgroundManager, RecordingSession3 recorderManager, RecorderSession recorderSession)
        {
            this.settings = settings;
            this.recorderSession = recorderSession;
            this.backgroundManager = backgroundManager;
            this.recorderManager = recorderManager;
            if (settings.BackgroundDuration > 0)
                this.backgroundManager.SetDelaySeconds(settings.BackgroundDuration);
            // The recorder records the backgrounds evaluated last; a change of mode or property drops
            // them, and recording then waits for a new evaluation.
            this.backgroundManager.AddChangedHandler((sender, e) =>
            {
                this.recorderManager.SetFrameSources(this.backgroundManager.GetSessionResults());
                this.OnPropertyChanged(nameof(this.IsBackgroundEvaluated));
            });
        }

        /// <summary>
        /// Seconds to wait before the evaluation starts.
        /// </summary>
        public int EvaluationDelay
        {
            get { return this.settings.BackgroundDelay; }
            set
            {
                if (value < 0)
                    throw new ArgumentOutOfRangeException(nameof(this.EvaluationDelay));
                this.settings.BackgroundDelay = value;
                this.OnPropertyChanged(nameof(this.EvaluationDelay));
            }
        }

        /// <summary>
        /// Seconds each group of cameras is sampled.
        /// </summary>
        public int EvaluationDuration
        {
            get { return this.backgroundManager.GetDelaySeconds(); }
            set
            {
                if (value <= 0)
                    throw new ArgumentOutOfRangeException(nameof(this.EvaluationDuration));
                this.settings.BackgroundDuration = value;
                this.backgroundManager.SetDelaySeconds(value);
                this.OnPropertyChanged(nameof(this.EvaluationDuration));
            }
        }

        /// <summary>
        /// Whether the screens show the background; when not, they show it subtracted.
        /// </summary>
        public bool ShowBackground
        {
            get { return this.recorderSession.GetVideoBundle()?.AnyFlagSet() != true; }
            set
            {
                this.recorderSession.GetVideoBundle()?.SetAllFlags(!value);
                this.OnPropertyChanged(nameof(this.ShowBackground));
            }
        }

        public bool IsEvaluating
        {
            get { return this.isEvaluating; }
            private set { this.SetPropertyValue(value, ref this.isEvaluating); }
        }

        public bool IsBackgroundEvaluated => this.recorderManager.GetFrameSources() != null;

        public event EventHandler<AsyncOperationCompletedEventArgs> EvaluateBackgroundCompleted;

        /// <summary>
        /// Evaluates the backgrounds of the session's cameras; the screens then render at full rate
        /// again. silentUI is for callers without a user (the remote API): a failure is only
        /// reported through the returned task and EvaluateBackgroundCompleted.
        /// </summary>
        public async Task EvaluateBackgroundAsync(bool silentUI)
        {
            if (this.IsEvaluating)
                throw new InvalidOperationException();
            this.IsEvaluating = true;
            var task = this.EvaluateAsync();
            try
            {
                await task;
            }
            catch (Exception ex) when (!silentUI)
            {
                ViewModelHelper.SafeShowError(null, ex.Message);
            }
            finally
            {
                this.IsEvaluating = false;
                this.EvaluateBackgroundCompleted?.Invoke(this, AsyncOperationCompletedEventArgs.FromTask(task));
            }
        }

        private async Task EvaluateAsync()
        {
            // Without chosen devices (no video mode) there is no background: refused with the
            // message the record stage gives.
            if (this.backgroundManager.GetBundleInfo()?.VideoMode == null)
                throw new ApplicationException(EncryptedResourceLoader.GetString(382286258));
            await Task.Delay(TimeSpan.FromSeconds(this.EvaluationDelay));
            try
            {
                await this.backgroundManager.StartAsync(CancellationToken.None);
            }
            finally
            {
                this.backgroundManager.GetBundleInfo()?.ApplyRenderingRate(RenderingRate.Best);
            }
        }
    }
}
