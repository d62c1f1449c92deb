/*
 * Coordinates the camera calibration module: one PlaybackController drives both the video view and
 * the frame list, and the frame list gets its bitmaps from the video. The frame list and the
 * results view mirror each other's selected frame, and any change to the list of chosen frames
 * clears the previous result. Opening a video replaces the calibration runner with a fresh one
 * over the frame list's items. When that runner finishes with a result, the result tab is
 * selected. The video is closed and the runner disposed when the module deactivates, or when the
 * event bus reports a file event whose name matches the open video.
 */
using cytaRia;
using cymeRo.ViewModel;
using zalleLixSkeletonModels;
using zensaNix;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows.Input;

namespace cymeRo.CameraCalibration.ViewModel
{
    internal class CameraCalibrationViewModel : ModuleViewModelBase, IDisposable
    {
        public static readonly string RIBBON_TAB_PATTERN = R.CameraCalibration.RibbonTab_Pattern;
        public static readonly string RIBBON_TAB_CALIBRATION = R.CameraCalibration.RibbonTab_Calibration;
        public static readonly string RIBBON_TAB_RESULT = R.CameraCalibration.RibbonTab_Result;

        private readonly IEnumerable<string> ribbonTabResourceNames = new[] { RIBBON_TAB_PATTERN, RIBBON_TAB_CALIBRATION, RIBBON_TAB_RESULT };
        private readonly PlaybackController playback = new PlaybackController();
        private readonly VideoViewModel video;
        private readonly FrameListViewModel frameList;
        /// <summary>
        /// ShowPattern is static, which lets this field initializer refer to it; it needs no
        /// instance state.
        /// </summary>
        private readonly ICommand showPatternCommand = new DelegateCommand(ShowPattern, null);

        private Stage currentStage;
        private CalibrationRunnerViewModel calibrationRunner;
        private bool hasResult;
        private readonly ResultsViewModel resultFrames;


        public CameraCalibrationViewModel()
        {
            video = new VideoViewModel(playback);
            frameList = new FrameListViewModel(playback, frameIndex => Video.CreateFrameBitmap(frameIndex));
            resultFrames = new ResultsViewModel();

            Video.VideoOpened += Video_VideoOpened;
            FrameList.PropertyChanged += FrameList_PropertyChanged;
            FrameList.ItemsCollectionChanged += FrameList_ItemsCollectionChanged;
            Results.PropertyChanged += ResultFrames_PropertyChanged;
            ServiceLocator.GetService<EventBus>()?.Subscribe<FileEventArgs>(OnBusEvent);

            // Must run after frameList is assigned, because the runner is built over
            // FrameList.Items.
            ResetCalibrationRunner();
        }
        public void Dispose() => Video.Dispose();


        protected override void OnActivating()
        {
            base.OnActivating();
            IsPatternTabSelected = true;
        }

        protected override void OnDeactivating(CancelEventArgs args)
        {
            // The video is closed before the base deactivation, and the runner is dropped with it.
            CloseVideo();
            base.OnDeactivating(args);
        }

        /// <summary>
        /// The file name is added only while a video is open; otherwise the base title is used
        /// unchanged.
        /// </summary>
        public override string WindowTitle => string.IsNullOrEmpty(Video.VideoFileName) ? base.WindowTitle : string.Format(LocalizedStrings3.LocalizedText049(), base.WindowTitle, Path.GetFileName(Video.VideoFileName));

        public override IEnumerable<string> ResourceNamesForRibbonTabs => ribbonTabResourceNames;

        public Stage CurrentStage
        {
            get => currentStage;
            set
            {
                // The three tab flags are all derived from currentStage, so they are re-announced
                // whenever the stage actually changes.
                if (SetPropertyValue(value, ref currentStage, nameof(CurrentStage)))
                    OnPropertiesChanged(nameof(IsPatternTabSelected), nameof(IsCalibrationTabSelected), nameof(IsResultTabSelected));
            }
        }

        public bool IsPatternTabSelected
        {
            get => currentStage == Stage.Pattern;
            // Setting false is ignored, so a tab is left only when another tab is selected.
            set { if (value) CurrentStage = Stage.Pattern; }
        }

        public bool IsCalibrationTabSelected
        {
            get => currentStage == Stage.Calibration;
            set { if (value) CurrentStage = Stage.Calibration; }
        }

        public bool IsResultTabSelected
        {
            get => currentStage == Stage.Result;
            set { if (value) CurrentStage = Stage.Result; }
        }

        public VideoViewModel Video => video;
        public FrameListViewModel FrameList => frameList;

        public CalibrationRunnerViewModel CalibrationRunner
        {
            get => calibrationRunner;
            private set
            {
                var previousValue = calibrationRunner;
                // The old runner is disposed only after the new value is stored, and only if the
                // setter reports a change.
                if (SetPropertyValue(value, ref calibrationRunner, nameof(CalibrationRunner)))
                    previousValue?.Dispose();
            }
        }

        public bool HasResult
        {
            get => hasResult;
            private set => SetPropertyValue(value, ref hasResult, nameof(HasResult));
        }

        public ResultsViewModel Results => resultFrames;

        private void Video_VideoOpened(object sender, EventArgs e)
        {
            // Each newly opened video gets a new runner; the setter disposes the previous one.
            ResetCalibrationRunner();
            OnPropertyChanged(nameof(WindowTitle));
        }

        private void FrameList_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(FrameList.SelectedItem):
                    // This handler and ResultFrames_PropertyChanged keep the selected frame in
                    // sync in both directions.
                    Results.DisplayedFrame = FrameList.SelectedItem;
                    break;
            }
        }

        /// <summary>
        /// Adding, removing or clearing frames makes any earlier calibration result stale.
        /// </summary>
        private void FrameList_ItemsCollectionChanged(object sender, EventArgs e) => ResetResult();

        private void ResultFrames_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(Results.DisplayedFrame):
                    FrameList.SelectedItem = Results.DisplayedFrame;
                    break;
            }
        }

        private void CalibrationRunner_CalibrationCompleted(object sender, EventArgs e)
        {
            // CloseVideo may already have set the runner to null.
            if (CalibrationRunner == null)
                return;
            HasResult = CalibrationRunner.Result != null;
            Results.CalibrationResult = CalibrationRunner.Result;
            Results.Scale = CalibrationRunner.OptimalScale;
            Results.CalibrationStatistics = CalibrationRunner.Statistics;
            // If Result is null, HasResult becomes false and the stage stays as it is, but the
            // scale and statistics are still copied.
            if (HasResult)
            {
                // Clearing the selection also sets Results.DisplayedFrame to null through
                // FrameList_PropertyChanged, so the result tab shows no particular frame.
                FrameList.SelectedItem = null;
                IsResultTabSelected = true;
            }
        }

        private void OnBusEvent(FileEventArgs args)
        {
            // The names are compared case-insensitively with the invariant culture.
            if (string.Compare(args.FileName, Video.VideoFileName, StringComparison.InvariantCultureIgnoreCase) == 0)
                CloseVideo();
        }

        private void CloseVideo()
        {
            Video.CloseVideo();
            CalibrationRunner = null;
            OnPropertyChanged(nameof(WindowTitle));
        }

        private void ResetCalibrationRunner()
        {
            // The runner gets the live read-only view of the frames, so later additions and
            // removals are visible to it.
            CalibrationRunner = new CalibrationRunnerViewModel(FrameList.Items);
            CalibrationRunner.CalibrationCompleted += CalibrationRunner_CalibrationCompleted;
        }

        private void ResetResult()
        {
            // Scale is not reset here and keeps its last value.
            HasResult = false;
            Results.CalibrationResult = null;
            Results.CalibrationStatistics = null;
        }

        public ICommand ShowPatternCommand => showPatternCommand;

        private static void ShowPattern() => ViewModelHelper.OpenView(new PatternViewModel(), true);
    }
}
