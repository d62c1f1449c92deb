/*
 * Builds a combined multi-source player from several video files. A file that holds more than one
 * camera becomes one list item per camera. Videos enter through AddVideo, where they may be
 * converted and pre-read, and are then registered with the shared VideoFrameReader, which hands
 * out a SourceIndex for each one. Every change to the set goes through OnVideosChanged and
 * RebuildPlayer, which throw away the old player and screens and build new ones from the reader.
 * The reader, background panel and sync-frame view exist only between OnActivating and
 * OnDeactivating. While background evaluation, flash or sound synchronization, saving or flash
 * detection runs, the ribbon tabs collapse to a single modal status entry.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using cytaRia;
using cymeRo.ViewModel;
using zensaNix;
using zensaNix.VideoPanel;
using TaskDialogInterop;

namespace App.Views
{
    /// <summary>
    /// A SourceIndex that is not zero or positive is treated everywhere as an item the reader does
    /// not hold. Registered items keep dense indices that match positions in _videoReader.
    /// </summary>
    internal sealed class BuilderViewModel : ModuleViewModelBase
    {
        /// <summary>
        /// Created in OnActivating and disposed in OnDeactivating. RemoveVideo and SwapVideoScreens
        /// renumber SourceIndex values so that they keep matching this reader's source positions.
        /// </summary>
        private VideoFrameReader _videoReader;
        /// <summary>
        /// Kept so that OnDeactivating can unsubscribe the same subscription. It stays null when no
        /// EventBus service was found.
        /// </summary>
        private EventBus.Subscription<ClosingRequest> _closingSubscription;
        private bool _isBuilderTabSelected;
        private readonly ICommand _addVideoCommand;
        private readonly ICommand _clearAllCommand;
        /// <summary>
        /// Guards against nested entry, because RemoveIncompatibleVideos calls RemoveVideo, which
        /// reaches OnVideosChanged again.
        /// </summary>
        private bool _isRemovingIncompatibleVideos;
        /// <summary>
        /// Set to true by any RebuildPlayer that produces a player, and cleared by OnSaved and
        /// deactivation. ConfirmDiscardChanges prompts only while it is true.
        /// </summary>
        private bool _hasUnsavedChanges;
        /// <summary>
        /// Replaced on every UpdateInterval that finds frames. UpdateInterval copies the previous
        /// interval bounds into the new model when fuk() is false.
        /// </summary>
        private IntervalTrackModel _intervalModel;
        private readonly SaveController _save;
        private BackgroundEvaluator _backgroundEvaluation;
        private readonly DelegateCommand _evaluateCombinedBackgroundCommand;
        private FlashSynchronizer _syncByFlash;
        private SoundSynchronizer _syncBySound;
        private readonly DelegateCommand _syncByFlashCommand;
        private readonly DelegateCommand _syncBySoundCommand;
        private BackgroundPanel _background;
        private readonly ICommand _editBackgroundCommand;
        private SyncFrameView _syncFrame;
        private readonly ICommand _editSyncFrameCommand;
        /// <summary>
        /// Records that sync-frame changes arrived while the sync-frame view was active, so that
        /// one rebuild can run when the view closes instead of one per change.
        /// </summary>
        private bool _syncFrameChangedWhileActive;
        private readonly ScreenLayout _screenManager = new ScreenLayout();
        private readonly VideoList _videoCollection = new VideoList();
        /// <summary>
        /// Passed to BeginConvertVideo as the JPEG quality for conversions started by AddVideo.
        /// </summary>
        private int _jpegCompressionQuality = 80;
        private readonly PlaybackController _playback = new PlaybackController();
        private readonly VideoTrimmingViewModel _interval = new VideoTrimmingViewModel();
        private readonly TimeTrackSelectionViewModel _timeTrackSelection = new TimeTrackSelectionViewModel();
        private readonly CameraSettings _cameraParameters = new CameraSettings();

        public BuilderViewModel()
        {
            // Field initializers run before this body, so VideoCollection already exists when the
            // save controller receives it.
            _save = new SaveController(VideoCollection);
            _addVideoCommand = new DelegateCommand(AddVideo, null);
            _clearAllCommand = new DelegateCommand(ClearAll, null);
            // Touches Background, which is null outside an activation, so this command only works
            // while the view is active.
            _editBackgroundCommand = new DelegateCommand(() => { Background.IsActive = true; }, null);
            _editSyncFrameCommand = new DelegateCommand(EditSyncFrame, null);
            _evaluateCombinedBackgroundCommand =
                new DelegateCommand(EvaluateCombinedBackground, CanEvaluateCombinedBackground);
            // Flash sync is offered only when no sync is running, the list has more than one item
            // and every item has a color channel.
            _syncByFlashCommand = new DelegateCommand(SynchronizeByFlash,
                () => !IsSynchronizing && VideoCollection.HasMultipleItems &&
                      VideoCollection.Items.All(x => x.HasColorChannel));
            _syncBySoundCommand = new DelegateCommand(SynchronizeBySound, CanSynchronizeBySound);
            // The handler given to dov recomputes ScreenManager.Screens from the items and runs
            // VideoListHelper.jhm over the list.
            VideoCollection.dov((sender, e) =>
            {
                UpdateScreens();
                VideoListHelper.jhm(VideoCollection);
            });
            VideoCollection.PropertyChanged += OnVideoCollectionPropertyChanged;
            // Only one property name of the save controller matters here. It refreshes the ribbon
            // tabs and raises the same notification that sync and evaluation changes raise.
            Save.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == ResourceStrings.beu(-1791376758))
                {
                    RaiseRibbonTabsChanged();
                    OnPropertyChanged(ResourceStrings.beu(-1791376515));
                }
            };
            Save.dul(OnSaved);
            // Any camera-settings change forces a rebuild, because CreatePlaybackData passes each
            // item's CameraParameters to the builder through dto.
            CameraParameters.glk((sender, e) => RebuildPlayer());
        }

        /// <summary>
        /// These status strings are resolved once, when the type is initialized, and are compared
        /// or yielded by ResourceNamesForRibbonTabs.
        /// </summary>
        public static readonly string ReadyStatusMessage = ResourceStrings.beu(-1791377275);

        public static readonly string SavingStatusMessage = ResourceStrings.beu(-1791377033);

        public static readonly string PreparingStatusMessage = ResourceStrings.beu(-1791377050);

        public static readonly string EvaluatingStatusMessage = ResourceStrings.beu(-1791377074);

        public static readonly string FinalizingStatusMessage = ResourceStrings.beu(-1791377108);

        public static readonly string DetectingFlashesStatusMessage = ResourceStrings.beu(-1791377129);

        public static readonly string SynchronizingFlashStatusMessage = ResourceStrings.beu(-1791376903);

        public static readonly string SynchronizingSoundStatusMessage = ResourceStrings.beu(-1791376939);

        /// <summary>
        /// The checks run in a fixed priority: synchronizing, evaluating, saving, then detecting
        /// flashes. The first match yields exactly one entry and stops. With nothing running, three
        /// entries come out in a fixed order. Sound sync is recognized by SyncBySound being
        /// non-null, which only holds inside SynchronizeBySound's using block.
        /// </summary>
        public override IEnumerable<string> ResourceNamesForRibbonTabs
        {
            get
            {
                if (IsSynchronizing)
                {
                    yield return SyncBySound != null ? SynchronizingSoundStatusMessage : SynchronizingFlashStatusMessage;
                    yield break;
                }

                if (IsEvaluatingBackground)
                {
                    yield return EvaluatingStatusMessage;
                    yield break;
                }

                if (Save.IsSaving)
                {
                    yield return SavingStatusMessage;
                    yield break;
                }

                if (SyncFrame?.IsDetectingFlashes ?? false)
                {
                    yield return DetectingFlashesStatusMessage;
                    yield break;
                }

                yield return ReadyStatusMessage;
                yield return PreparingStatusMessage;
                yield return FinalizingStatusMessage;
            }
        }

        /// <summary>
        /// Uses the same four conditions as the single-entry branches of
        /// ResourceNamesForRibbonTabs, so the tabs are modal exactly when only one status entry is
        /// shown.
        /// </summary>
        public override bool AreRibbonTabsModal
            => (IsEvaluatingBackground || Save.IsSaving || IsSynchronizing) || (SyncFrame?.IsDetectingFlashes ?? false);

        public bool IsBuilderTabSelected
        {
            get => _isBuilderTabSelected;
            set => SetPropertyValue(value, ref _isBuilderTabSelected, ResourceStrings.beu(-1791376975));
        }

        /// <summary>
        /// A second suffix is appended only while HasUnsavedChanges() is true.
        /// </summary>
        public override string WindowTitle
        {
            get
            {
                var title = base.WindowTitle + ResourceStrings.beu(-1791377004);
                if (HasUnsavedChanges())
                {
                    title += ResourceStrings.beu(-1791376769);
                }

                return title;
            }
        }

        /// <summary>
        /// The order matters here. The reader must exist before Save, BackgroundPanel and
        /// SyncFrameView receive it, and assigning Background also picks up its Evaluation through
        /// the setter.
        /// </summary>
        protected override void OnActivating()
        {
            base.OnActivating();
            IsBuilderTabSelected = true;
            _videoReader = new VideoFrameReader();
            Save.VideoReader = _videoReader;
            Background = new BackgroundPanel(_videoReader);
            Background.kdo((sender, e) => RebuildPlayer());
            Background.PropertyChanged += OnBackgroundPropertyChanged;
            SyncFrame = new SyncFrameView(_videoReader);
            SyncFrame.dqm(OnSyncFrameChanged);
            SyncFrame.PropertyChanged += OnSyncFramePropertyChanged;
            OnPropertyChanged(ResourceStrings.beu(-1791376782));
            var eventBus = ServiceLocator.GetService<EventBus>();
            // With no EventBus registered, no closing subscription is made and the field stays
            // null.
            _closingSubscription = eventBus?.Subscribe<ClosingRequest>(OnClosingRequested);
        }

        /// <summary>
        /// A declined discard prompt cancels the deactivation and leaves everything in place,
        /// although ScreenManager.eaw() has already run. Otherwise the videos are removed while
        /// _videoReader is still alive, because RemoveAllVideos calls ikr on it. Only after that
        /// are the references dropped and disposed.
        /// </summary>
        protected override void OnDeactivating(CancelEventArgs e)
        {
            ScreenManager.eaw();
            if (!ConfirmDiscardChanges(MessageCatalog.jug(), ResourceStrings.beu(-1791376805), false))
            {
                e.Cancel = true;
                return;
            }

            if (_closingSubscription != null)
                ServiceLocator.GetService<EventBus>()?.Unsubscribe(_closingSubscription);
            RemoveAllVideos();
            // The array captures the current instances before the properties below are set to
            // null, so they can still be disposed afterwards.
            IDisposable[] disposables =
            {
                Background,
                SyncFrame,
                Playback.Player,
                _videoReader
            };
            Background = null;
            SyncFrame = null;
            Save.Player = Playback.Player = null;
            // With the player now null, UpdateInterval takes its else branch and clears the
            // interval and time-track models.
            UpdateInterval();
            Save.VideoReader = null;
            Save.ChannelFactory = null;
            ResourceDisposer.dlb(disposables);
            VideoCollection.dox();
            RaiseRibbonTabsChanged();
            // Cleared so that the next activation starts without a pending discard prompt.
            SetHasUnsavedChanges(false);
            base.OnDeactivating(e);
        }

        protected override void OnSuspending()
        {
            ScreenManager.eaw();
            base.OnSuspending();
        }

        /// <summary>
        /// A cancel already set by an earlier handler is left alone. Otherwise the close is
        /// cancelled unless the user picks the discard button, which here shows a warning icon.
        /// </summary>
        private void OnClosingRequested(ClosingRequest request)
        {
            if (!request.Cancel)
            {
                var confirmed = ConfirmDiscardChanges(MessageCatalog.jue(), ResourceStrings.beu(-1791376818), true);
                request.Cancel = !confirmed;
            }
        }

        private void RaiseRibbonTabsChanged()
        {
            OnPropertiesChanged(ResourceStrings.beu(-1791376836), ResourceStrings.beu(-1791376867));
        }

        public ScreenLayout ScreenManager => _screenManager;

        /// <summary>
        /// Dropping onto a screen with no VideoItem removes the dragged video. A dragged screen
        /// without a VideoItem tag throws. After dpa reorders the list, the reader's sources are
        /// reordered to match. For example, if the source items end up as C, A, B with old indices
        /// 2, 0, 1, then iks receives [2, 0, 1] and the indices become 0, 1, 2.
        /// </summary>
        public void SwapVideoScreens(VideoPanelScreen draggedScreen, VideoPanelScreen targetScreen)
        {
            var draggedItem = draggedScreen?.Tag as VideoItem;
            if (draggedItem == null)
                throw new ArgumentOutOfRangeException(ResourceStrings.beu(-1791376894));
            var targetItem = targetScreen?.Tag as VideoItem;
            if (targetItem == null)
            {
                RemoveVideo(draggedItem);
                return;
            }

            var index = VideoCollection.dpc(targetItem);
            if (index >= 0)
            {
                VideoCollection.dpa(index, draggedItem);
                // An unregistered dragged item changes only the list order, and neither the reader
                // nor the player is touched.
                if (draggedItem.SourceIndex >= 0)
                {
                    var sourceItems = VideoCollection.Items.Where(x => x.SourceIndex >= 0).ToList();
                    _videoReader.iks(sourceItems.Select(x => x.SourceIndex).ToArray());
                    sourceItems.ForEach(AssignSourceIndex);
                    OnVideosChanged();

                    // Captures sourceItems, so each video's new SourceIndex is its position in the
                    // reordered list.
                    void AssignSourceIndex(VideoItem video)
                    {
                        video.SourceIndex = sourceItems.IndexOf(video);
                    }
                }
            }
        }

        /// <summary>
        /// Items whose screen is null are skipped. RebuildPlayer clears every source item's screen
        /// before creating new ones.
        /// </summary>
        private void UpdateScreens()
        {
            var screens = VideoCollection.Items.Select(x => x.VideoPanelScreen)
                .Where(x => x != null).ToArray();
            ScreenManager.Screens = screens;
        }

        public VideoList VideoCollection => _videoCollection;

        public ICommand AddVideoCommand => _addVideoCommand;

        public ICommand ClearAllCommand => _clearAllCommand;

        /// <summary>
        /// A placeholder screen named after the file is attached and the item is added right away,
        /// so it shows while conversion and pre-reading run. Any failure (no file chosen, failed
        /// conversion, no reader, failed pre-read) removes the item again. Because the method is
        /// async void, exceptions are not returned to the command.
        /// </summary>
        private async void AddVideo()
        {
            var video = new VideoItem();
            video.FileName = OpenVideoWorkflow.SelectFileName(out var needsConversion);
            if (video.FileName == null)
                return;

            video.hst(new VideoPanelScreen { Name = System.IO.Path.GetFileNameWithoutExtension(video.FileName) }, null, null);
            video.PropertyChanged += OnVideoPropertyChanged;
            VideoCollection.doy(video);
            // Conversion happens before the file is opened, because ConvertVideoAsync switches
            // FileName to the converted output.
            if (needsConversion && !await ConvertVideoAsync(video))
            {
                RemoveVideo(video);
                return;
            }

            bool opened = false;
            video.Reader = OpenVideoWorkflow.OpenVideo(video.FileName);
            if (video.Reader != null)
                opened = await PreReadVideoAsync(video);
            if (opened)
                OnVideosChanged();
            else
                RemoveVideo(video);
        }

        public int JpegCompressionQuality
        {
            get => _jpegCompressionQuality;
            set => SetPropertyValue(value, ref _jpegCompressionQuality, ResourceStrings.beu(-1791376647));
        }

        /// <summary>
        /// Returns false when BeginConvertVideo gives no conversion. ConversionTask is set only
        /// while the conversion is awaited. On success FileName points at DestinationFileName, so
        /// the later OpenVideo reads the converted file.
        /// </summary>
        private async Task<bool> ConvertVideoAsync(VideoItem video)
        {
            var converted = false;
            var conversion = OpenVideoWorkflow.BeginConvertVideo(video.FileName, JpegCompressionQuality, true);
            if (conversion != null)
            {
                video.ConversionTask = new TaskViewModel(conversion);
                converted = await conversion.WaitUntilConverted();
                video.ConversionTask = null;
            }

            if (converted)
                video.FileName = conversion.DestinationFileName;
            return converted;
        }

        /// <summary>
        /// A file reporting zero cameras is rejected with an error. Camera 0 stays in this item,
        /// and each further camera gets its own item inserted right after it. For example, with
        /// three cameras, cameras 1 and 2 go in at the next two positions.
        /// </summary>
        private async Task<bool> PreReadVideoAsync(VideoItem video)
        {
            var cameraCount = FrameAnalysis.jml(video.Reader.__n958ef1bc7cde4d57daf1976d());
            if (cameraCount == 0)
            {
                ViewModelHelper.SafeShowError(MessageCatalog.jvy(), ResourceStrings.beu(-1791377216));
                return false;
            }

            TimeSpan?[,] timeSpans = null;
            // Time spans are computed only for unconverted files or files with depth. Otherwise
            // timeSpans stays null, and GetCameraTimeSpans then returns null for every camera.
            if (!video.IsVideoConverted || video.HasDepthChannel)
            {
                video.IsPreReading = true;
                // The token and reader are copied into locals here, so the worker lambda uses the
                // values taken before Task.Run.
                var cancel = video.OpenCancellationToken;
                var reader = video.Reader;
                timeSpans = await Task.Run(() => ComputeTimeSpans(reader, cancel));
                video.IsPreReading = false;
                // A cancelled pre-read returns false, and AddVideo then removes the item.
                if (cancel.IsCancellationRequested)
                    return false;
            }

            var cameraTimeSpans = GetCameraTimeSpans(timeSpans, 0);
            video.SourceIndex = _videoReader.ikq(video.Reader, 0, cameraTimeSpans);
            if (video.SourceIndex < 0)
            {
                ViewModelHelper.SafeShowError(MessageCatalog.jvy(), MessageCatalog.jub());
                return false;
            }

            if (VideoCollection.HasSelection && !video.IsSelected)
                video.IsSelected = true;
            video.CameraIndex = 0;
            var index = VideoCollection.dpc(video);
            var cameraIndex = 1;
            // A camera that fails to open or register is skipped. cameraIndex still advances, so
            // the later cameras keep their own numbers.
            while (cameraIndex < cameraCount)
            {
                var cameraVideo = OpenCameraVideo(video.FileName, cameraIndex++, timeSpans);
                if (cameraVideo != null)
                {
                    cameraVideo.PropertyChanged += OnVideoPropertyChanged;
                    // ++index puts each camera item directly after the previous one, keeping the
                    // cameras in order behind their parent item.
                    VideoCollection.doz(++index, cameraVideo);
                }
            }

            return true;
        }

        /// <summary>
        /// The predicate starts returning false once cancellation is requested. An exception is
        /// turned into a null result only when cancellation was requested. Any other exception
        /// propagates through Task.Run to the await in PreReadVideoAsync.
        /// </summary>
        private TimeSpan?[,] ComputeTimeSpans(VideoFileReader reader, CancellationToken cancel)
        {
            try
            {
                return FrameAnalysis.jmn(reader, frameIndex => !cancel.IsCancellationRequested);
            }
            catch when (cancel.IsCancellationRequested)
            {
                return null;
            }
        }

        /// <summary>
        /// Opens the file again with a new reader for this camera. A reader that fails to register
        /// is disposed, and both failure paths return null. The caller subscribes the returned item
        /// to property changes.
        /// </summary>
        private VideoItem OpenCameraVideo(string fileName, int cameraIndex, TimeSpan?[,] timeSpans)
        {
            var video = new VideoItem { FileName = fileName };
            video.Reader = OpenVideoWorkflow.OpenVideo(video.FileName);
            if (video.Reader != null)
            {
                var cameraTimeSpans = GetCameraTimeSpans(timeSpans, cameraIndex);
                var sourceIndex = _videoReader.ikq(video.Reader, cameraIndex, cameraTimeSpans);
                if (sourceIndex >= 0)
                {
                    video.CameraIndex = cameraIndex;
                    video.SourceIndex = sourceIndex;
                    return video;
                }

                video.Dispose();
            }

            return null;
        }

        /// <summary>
        /// Takes the column for one camera, giving one entry per row. For example, a 100 by 2 array
        /// with cameraIndex 1 yields the 100 values from column 1.
        /// </summary>
        private TimeSpan?[] GetCameraTimeSpans(TimeSpan?[,] timeSpans, int cameraIndex)
        {
            if (timeSpans == null)
                return null;
            var rowCount = timeSpans.GetLength(0);
            return Enumerable.Range(0, rowCount).Select(row => timeSpans[row, cameraIndex]).ToArray();
        }

        /// <summary>
        /// An item that is not in the list is ignored, so a repeated call for the same item does
        /// nothing. After the reader drops the source, every higher SourceIndex is decremented. For
        /// example, removing source 1 from 0, 1, 2 turns the remaining 0 and 2 into 0 and 1. Only
        /// removing a registered source triggers a rebuild.
        /// </summary>
        private void RemoveVideo(VideoItem video)
        {
            if (!VideoCollection.Items.Contains(video))
                return;
            if (Playback.IsVideoOpen)
                Playback.Pause();
            VideoCollection.dpb(video);
            video.PropertyChanged -= OnVideoPropertyChanged;
            video.hss();
            video.Dispose();
            if (video.SourceIndex >= 0)
            {
                _videoReader.ikr(video.SourceIndex);
                foreach (var item in VideoCollection.Items)
                    if (item.SourceIndex > video.SourceIndex)
                        item.SourceIndex--;
                OnVideosChanged();
            }
        }

        /// <summary>
        /// Does nothing on an empty list. While changes are unsaved, it asks the user before
        /// removing anything.
        /// </summary>
        private void ClearAll()
        {
            if (VideoCollection.Items.Count > 0 &&
                ConfirmDiscardChanges(MessageCatalog.juf(), ResourceStrings.beu(-1791376678), false))
                RemoveAllVideos();
        }

        /// <summary>
        /// The items are copied before the list is cleared so they can still be disposed
        /// afterwards. The reader is emptied by removing index 0 until ikt() reports zero sources.
        /// </summary>
        private void RemoveAllVideos()
        {
            if (Playback.IsVideoOpen)
                Playback.Pause();
            var videos = VideoCollection.Items.ToArray();
            VideoCollection.dox();
            while (_videoReader.ikt() > 0)
                _videoReader.ikr(0);
            foreach (var item in videos)
            {
                item.hss();
                item.Dispose();
            }

            OnVideosChanged();
        }

        /// <summary>
        /// Walks from the last item down to index 1 and checks each item against all items before
        /// it. Item 0 is never removed and so sets the reference channels. Removing at i leaves the
        /// lower, unvisited indices unchanged. The error appears only for camera-0 items, so
        /// further cameras of the same file are dropped silently.
        /// </summary>
        private void RemoveIncompatibleVideos()
        {
            if (_isRemovingIncompatibleVideos)
                return;
            _isRemovingIncompatibleVideos = true;
            for (var i = VideoCollection.Items.Count - 1; i > 0; i--)
            {
                var item = VideoCollection.Items[i];
                if (VideoCollection.Items.Take(i).Any(x => !AreChannelsCompatible(item.DepthChannel, x.DepthChannel) ||
                                                           !AreChannelsCompatible(item.ColorChannel, x.ColorChannel)))
                {
                    RemoveVideo(item);
                    if (item.CameraIndex == 0)
                        ViewModelHelper.SafeShowError(MessageCatalog.jvy(), MessageCatalog.jud());
                }
            }

            _isRemovingIncompatibleVideos = false;
        }

        /// <summary>
        /// A null channel on either side counts as compatible, so a video that lacks a channel is
        /// never removed for that channel. Otherwise both jgm() and jgn() must be equal.
        /// </summary>
        private static bool AreChannelsCompatible(ImageChannel first, ImageChannel second)
        {
            if (first == null || second == null)
                return true;
            if (first.jgm() != second.jgm())
                return false;
            return first.jgn() == second.jgn();
        }

        /// <summary>
        /// The player is rebuilt at once, while the compatibility check is queued on the main
        /// thread and runs after the current handler returns.
        /// </summary>
        private void OnVideosChanged()
        {
            RebuildPlayer();
            ViewModelHelper.BeginInvokeOnMainThread(new Action(RemoveIncompatibleVideos));
        }

        /// <summary>
        /// On one collection property, the current selection is pushed to the background panel, the
        /// sync-frame view (both null when inactive) and the camera settings.
        /// </summary>
        private void OnVideoCollectionPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == ResourceStrings.beu(-1791376689))
            {
                if (VideoCollection.Selection != null)
                    ScreenManager.eaw();
                if (Background != null)
                    Background.Video = VideoCollection.Selection;
                if (SyncFrame != null)
                    SyncFrame.Video = VideoCollection.Selection;
                CameraParameters.Video = VideoCollection.Selection;
            }
        }

        /// <summary>
        /// One video property change reruns jhm over the list and rechecks whether combined
        /// background evaluation is allowed.
        /// </summary>
        private void OnVideoPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == ResourceStrings.beu(-1791376705))
            {
                VideoListHelper.jhm(VideoCollection);
                _evaluateCombinedBackgroundCommand.InvalidateCanExecute();
            }
        }

        public PlaybackController Playback => _playback;

        /// <summary>
        /// Playback state is saved only when the current player has a frame index of zero or more.
        /// A null player makes the lifted comparison false. The old player is disposed before the
        /// screens, and new ones are built only when the reader has sources and frames.
        /// SetHasUnsavedChanges(Playback.Player != null) means any rebuild that yields a player,
        /// even just after adding a video, marks the work unsaved.
        /// </summary>
        private void RebuildPlayer()
        {
            var sourceVideos = VideoCollection.Items.Where(x => x.SourceIndex >= 0).ToList();
            object state = Playback.Player?.FrameIndex >= 0 ? Playback.SavePlaybackState() : null;
            var oldPlayer = Playback.Player;
            Playback.Player = null;
            ResourceDisposer.dlc(oldPlayer);

            // Dispose the screens.
            foreach (var item in sourceVideos)
            {
                var screen = item.VideoPanelScreen;
                item.hst(null, null, null);
                DisposableHelper.SafeDispose(screen);
            }

            if (_videoReader.ikt() > 0 && _videoReader.FrameCount > 0)
            {
                var playbackData = CreatePlaybackData();

                // Create the player.
                Playback.Player = OpenVideoWorkflow.CreatePlayer(_videoReader, playbackData, true);

                // Note that a video panel handles multiple channels from the same source.
                foreach (var group in Playback.Player.iri()
                             .OfType<VideoChannel>().GroupBy(x => x.__n536a6ea0c07987e18197d325()).Select(x => x).ToList())
                {
                    // Single requires exactly one list item per source key. Zero or duplicate
                    // items with that SourceIndex throw.
                    var video = sourceVideos.Single(x => x.SourceIndex == group.Key);
                    SetupVideoChannels(video, group.ToList());
                }

                UpdateScreens();

                if (state != null)
                    Playback.Player.isg(state);

                Save.ChannelFactory = playbackData;
            }

            // Save always receives the current player, which is null when no player could be
            // built.
            Save.Player = Playback.Player;

            UpdateInterval();
            _evaluateCombinedBackgroundCommand.InvalidateCanExecute();
            _syncByFlashCommand.InvalidateCanExecute();
            _syncBySoundCommand.InvalidateCanExecute();
            SetHasUnsavedChanges(Playback.Player != null);
        }

        /// <summary>
        /// jmk looks up the channel position for each kind, and a negative result means the reader
        /// has no such channel. For each item, the depth background replacement is added first,
        /// then the color replacement and the camera parameters at the color index.
        /// </summary>
        private PlaybackData CreatePlaybackData()
        {
            var builder = new PlaybackDataBuilder();
            // Depth first.
            var depthIndex = FrameAnalysis.jmk(_videoReader.__n958ef1bc7cde4d57daf1976d(), ChannelKind.Depth);
            if (depthIndex >= 0)
                foreach (var video in VideoCollection.Items)
                    builder.dtn(depthIndex, video.SourceIndex, video.DepthBackgroundDataReplacement);

            // Color second.
            var colorIndex = FrameAnalysis.jmk(_videoReader.__n958ef1bc7cde4d57daf1976d(), ChannelKind.Color);
            if (colorIndex >= 0)
                foreach (var video in VideoCollection.Items)
                {
                    builder.dtn(colorIndex, video.SourceIndex, video.ColorBackgroundDataReplacement);
                    builder.dto(colorIndex, video.SourceIndex, video.CameraParameters);
                }

            return builder;
        }

        /// <summary>
        /// The screen is named after the file. For a file with more than one camera, the resource
        /// format is filled with the 1-based camera number, so CameraIndex 1 gives 2. A primary
        /// channel name is passed only when some image channel's jgk() is true.
        /// </summary>
        private void SetupVideoChannels(VideoItem video, IReadOnlyList<VideoChannel> channels)
        {
            // Set the channel.
            video.hso(channels);

            // Set the background replacement channel.
            Background.kdr(video);

            var name = System.IO.Path.GetFileNameWithoutExtension(video.FileName);
            if (video.CameraIndex >= 0 && FrameAnalysis.jml(video.Reader.__n958ef1bc7cde4d57daf1976d()) > 1)
                name += string.Format(ResourceStrings.beu(-1791376726), video.CameraIndex + 1);
            var screen = OpenVideoWorkflow.CreateVideoScreen(channels, name);

            var primaryChannelName = channels.OfType<ImageChannel>().Any(x => x.jgk()) ? screen.PrimaryChannel.Name : null;
            video.hst(screen, primaryChannelName, Playback);
        }

        /// <summary>
        /// Covers evaluation, saving and synchronizing but not flash detection.
        /// UpdateIntervalEnabled uses it to lock the trimming interval.
        /// </summary>
        public bool IsProcessingVideos
        {
            get
            {
                if (IsEvaluatingBackground)
                    return true;
                return Save.IsSaving || IsSynchronizing;
            }
        }

        private bool HasUnsavedChanges()
        {
            return _hasUnsavedChanges;
        }

        /// <summary>
        /// Raises the notification only on an actual change, so repeated rebuilds do not keep
        /// re-raising it.
        /// </summary>
        private void SetHasUnsavedChanges(bool value)
        {
            if (value != _hasUnsavedChanges)
            {
                _hasUnsavedChanges = value;
                OnPropertyChanged(ResourceStrings.beu(-1791376740));
            }
        }

        public VideoTrimmingViewModel Interval => _interval;

        public TimeTrackSelectionViewModel TimeTrackSelection => _timeTrackSelection;

        public SaveController Save => _save;

        private void OnSaved(object sender, EventArgs e)
        {
            SetHasUnsavedChanges(false);
        }

        /// <summary>
        /// Returns true without asking when nothing is unsaved or no DialogService is registered.
        /// The discard text is the second custom button, index 1.
        /// </summary>
        private bool ConfirmDiscardChanges(string message, string discardButtonText, bool isWarning)
        {
            if (!HasUnsavedChanges())
                return true;
            var dialogService = ServiceLocator.GetService<DialogService>();
            if (dialogService == null)
                return true;
            var options = new TaskDialogOptions
            {
                Owner = ServiceLocator.GetRequiredService<WindowProvider>().__n99620f63ca4b9a03fd713865(),
                Title = ResourceStrings.beu(-1791376542),
                Content = message,
                CustomButtons = new[] { ResourceStrings.beu(-1791376564), discardButtonText }
            };
            if (isWarning)
                options.MainIcon = VistaTaskDialogIcon.Warning;
            var result = dialogService.__n2c65b2894f8bb2495035ac18(options).CustomButtonResult;
            // Only a custom-button result of 1, the button carrying discardButtonText, returns
            // true. Every other outcome returns false.
            return result == 1;
        }

        /// <summary>
        /// A new model is sized to the player's frame count on every rebuild, and OnIntervalChanged
        /// is called once at once so Save gets its Interval right away. A null player or zero
        /// frames clears the interval and time-track models and hides the time track.
        /// </summary>
        private void UpdateInterval()
        {
            if (Playback.Player?.FrameCount > 0)
            {
                var model = new IntervalTrackModel(Playback.Player.FrameCount, false);
                if (_intervalModel?.fuk() == false)
                {
                    // Remember the interval when opening new videos.
                    model.fui(_intervalModel.Interval.jhh());
                    model.fuj(_intervalModel.Interval.jhi());
                }

                _intervalModel = model;
                _intervalModel.fuf(OnIntervalChanged);
                OnIntervalChanged(_intervalModel, EventArgs.Empty);
                Interval.SetModel(model, Playback.Player);
                TimeTrackSelection.SetModel(model);
                TimeTrackSelection.IsVisible = true;
            }
            else
            {
                _intervalModel = null;
                Interval.SetModel(null, null);
                TimeTrackSelection.IsVisible = false;
                TimeTrackSelection.SetModel(null);
            }

            UpdateIntervalEnabled();
        }

        /// <summary>
        /// Enabled only while nothing from IsProcessingVideos is running and the player has at
        /// least one frame. A null player gives a null comparison, which counts as false.
        /// </summary>
        private void UpdateIntervalEnabled()
        {
            Interval.IsEnabled = !IsProcessingVideos && Playback.Player?.FrameCount > 0;
        }

        private void OnIntervalChanged(object sender, EventArgs e)
        {
            Save.Interval = _intervalModel?.Interval;
        }

        /// <summary>
        /// The handler is moved from the old evaluator to the new one around SetPropertyValue, so
        /// only the current evaluator's changes are forwarded. Setting it raises two property
        /// names, and OnPropertyChanged reacts to the second one.
        /// </summary>
        public BackgroundEvaluator BackgroundEvaluation
        {
            get => _backgroundEvaluation;
            private set
            {
                if (_backgroundEvaluation != null)
                    _backgroundEvaluation.PropertyChanged -= OnBackgroundEvaluationPropertyChanged;
                SetPropertyValue(value, ref _backgroundEvaluation, ResourceStrings.beu(-1791376586), ResourceStrings.beu(-1791376611));
                if (_backgroundEvaluation != null)
                    _backgroundEvaluation.PropertyChanged += OnBackgroundEvaluationPropertyChanged;
            }
        }

        public bool IsEvaluatingBackground => BackgroundEvaluation?.IsEvaluating ?? false;

        public ICommand EvaluateCombinedBackgroundCommand => _evaluateCombinedBackgroundCommand;

        /// <summary>
        /// Needs no evaluation already running, at least one item, and jhl() to be false for the
        /// list.
        /// </summary>
        private bool CanEvaluateCombinedBackground()
        {
            if (IsEvaluatingBackground)
                return false;
            if (!VideoCollection.Items.Any())
                return false;
            return !VideoListHelper.jhl(VideoCollection);
        }

        /// <summary>
        /// Channels are gathered per item, depth then color, in list order. The results are zipped
        /// back by position, stopping at the shorter list, and each result goes to whichever item
        /// owns that exact channel reference. A null result skips the rebuild.
        /// </summary>
        private async void EvaluateCombinedBackground()
        {
            if (!CanEvaluateCombinedBackground())
                return;

            var channels = new List<VideoChannel>();
            foreach (var video in VideoCollection.Items)
            {
                if (video.HasDepthChannel)
                    channels.Add(video.DepthChannel);
                if (video.HasColorChannel)
                    channels.Add(video.ColorChannel);
            }

            IReadOnlyList<BackgroundData> results;
            // The using disposes the evaluator created here even though the property is reset to
            // null inside the block first. Resetting it clears IsEvaluatingBackground before
            // disposal.
            using (BackgroundEvaluation = new BackgroundEvaluator())
            {
                results = await BackgroundEvaluation.gil(Playback.Player, channels, _intervalModel.Interval);
                BackgroundEvaluation = null;
            }

            if (results != null)
            {
                foreach (var pair in channels.Zip(results, (channel, data) => (Channel: channel, Data: data)))
                {
                    var video = VideoCollection.Items.SingleOrDefault(x => ReferenceEquals(x.DepthChannel, pair.Channel));
                    if (video != null)
                        video.DepthBackgroundDataReplacement = pair.Data;
                    video = VideoCollection.Items.SingleOrDefault(x => ReferenceEquals(x.ColorChannel, pair.Channel));
                    if (video != null)
                        video.ColorBackgroundDataReplacement = pair.Data;
                }

                RebuildPlayer();
            }
        }

        /// <summary>
        /// Forwards one evaluator property as this view model's evaluation-state notification,
        /// which OnPropertyChanged then chains further.
        /// </summary>
        private void OnBackgroundEvaluationPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == ResourceStrings.beu(-1791369523))
                OnPropertyChanged(ResourceStrings.beu(-1791376611));
        }

        public FlashSynchronizer SyncByFlash
        {
            get => _syncByFlash;
            private set
            {
                if (_syncByFlash != null)
                    _syncByFlash.PropertyChanged -= OnSyncByFlashPropertyChanged;
                // Both synchronizer setters raise the same second property name, so
                // OnPropertyChanged handles flash and sound sync in the same branch.
                SetPropertyValue(value, ref _syncByFlash, ResourceStrings.beu(-1791376386), ResourceStrings.beu(-1791376404));
                if (_syncByFlash != null)
                    _syncByFlash.PropertyChanged += OnSyncByFlashPropertyChanged;
            }
        }

        public SoundSynchronizer SyncBySound
        {
            get => _syncBySound;
            private set
            {
                if (_syncBySound != null)
                    _syncBySound.PropertyChanged -= OnSyncBySoundPropertyChanged;
                SetPropertyValue(value, ref _syncBySound, ResourceStrings.beu(-1791376426), ResourceStrings.beu(-1791376404));
                if (_syncBySound != null)
                    _syncBySound.PropertyChanged += OnSyncBySoundPropertyChanged;
            }
        }

        public bool IsSynchronizing => SyncByFlash?.IsSynchronizing == true ||
                                       SyncBySound?.IsSynchronizing == true;

        public ICommand SyncByFlashCommand => _syncByFlashCommand;

        public ICommand SyncBySoundCommand => _syncBySoundCommand;

        /// <summary>
        /// Image channels are collected per item, depth then color. A file name and reader are
        /// added for each color item that starts a new file or has camera 0. For example, items A
        /// camera 0, A camera 1 and B camera 0 give the file names [A, B]. The existing offsets are
        /// reset before detection starts.
        /// </summary>
        private async void SynchronizeByFlash()
        {
            var channels = new List<ImageChannel>();
            var fileNames = new List<string>();
            var readers = new List<VideoFileReader>();
            foreach (var video in VideoCollection.Items)
            {
                if (video.HasDepthChannel)
                    channels.Add(video.DepthChannel);
                if (video.HasColorChannel)
                {
                    channels.Add(video.ColorChannel);
                    if (fileNames.Count == 0 || !string.Equals(fileNames[fileNames.Count - 1], video.FileName) ||
                        video.CameraIndex == 0)
                    {
                        fileNames.Add(video.FileName);
                        readers.Add(video.Reader);
                    }
                }
            }

            ResetSyncOffsets();
            Action showResult = null;
            using (SyncByFlash = new FlashSynchronizer(fileNames, readers))
            {
                var results = await SyncByFlash.bda(Playback.Player, channels,
                    VideoCollection.Items.Select(x => x.DetectedFlashes).ToList().AsReadOnly());
                if (results != null)
                {
                    // Results are stored by list position, so result i belongs to
                    // VideoCollection.Items[i].
                    for (var i = 0; i < results.Count; i++)
                        VideoCollection.Items[i].DetectedFlashes = results[i];
                    // An error is shown if any item has zero flashes, and another if any item
                    // lacks a chosen frame. Otherwise offsets are applied, and an information
                    // message follows when some item had exactly one flash.
                    if (results.Any(x => x.gpw() == 0))
                        showResult = () => ViewModelHelper.SafeShowError(MessageCatalog.jww(), MessageCatalog.jwa());
                    else if (results.Any(x => !x.gpx().HasValue))
                        showResult = () => ViewModelHelper.SafeShowError(MessageCatalog.jww(), MessageCatalog.jup());
                    else
                    {
                        ApplyFlashFrames(results.Select(x => x.gpx()).ToArray());
                        if (results.Any(x => x.gpw() == 1))
                            showResult = () => ViewModelHelper.SafeShowMessage(MessageCatalog.jww(), MessageCatalog.jwr());
                    }
                }

                SyncByFlash = null;
            }

            // The message is shown after the using block has cleared SyncByFlash, so the ribbon is
            // no longer modal while the dialog is open. The rebuild runs in every case.
            showResult?.Invoke();
            RebuildPlayer();
        }

        /// <summary>
        /// Offsets are applied before any message is built. Only one of these cases is reported: no
        /// offsets at all, some names without an offset, or more than one dwj group. The
        /// low-priority note is appended after a separator when the message already has text. The
        /// rebuild runs even when the result is null.
        /// </summary>
        private async void SynchronizeBySound()
        {
            var message = string.Empty;
            using (SyncBySound = new SoundSynchronizer())
            {
                var results = await SyncBySound.jje(VideoCollection.Items.Select(x => x.FileName).ToArray());
                if (results != null)
                {
                    ApplyFrameOffsets(results.Select(x => x.dwi).ToArray());
                    if (!results.Any(x => x.dwi.HasValue))
                        message = MessageCatalog.juq();
                    else if (results.Any(x => !x.dwi.HasValue))
                        message = BuildMissingOffsetsMessage(results);
                    else if (results.Select(x => x.dwj).Distinct().Count() > 1)
                        message = BuildCameraGroupsMessage(results);
                    if (results.Any(x => x.dwk == SyncPriority.Low))
                    {
                        if (!string.IsNullOrEmpty(message))
                            message += ResourceStrings.beu(-1791377266);
                        message += MessageCatalog.jwy();
                    }
                }

                SyncBySound = null;
            }

            if (!string.IsNullOrEmpty(message))
                ViewModelHelper.SafeShowMessage(MessageCatalog.jwx(), message);
            RebuildPlayer();
        }

        /// <summary>
        /// Clears each item's offset through hsq(null) and resets the reader with ikw() before
        /// flash detection.
        /// </summary>
        private void ResetSyncOffsets()
        {
            foreach (var video in VideoCollection.Items)
                video.hsq(null);
            _videoReader.ikw();
        }

        /// <summary>
        /// Scores only flashes of the base video inside the overlap range. Each score is the
        /// flash's distance from the center divided by frameCount, plus the distance to the nearest
        /// flash in every other video, and the lowest score wins. If no flash falls in the range,
        /// the center itself is the anchor. For example, frames [10, 25] with 100 frames each give
        /// the range 25 to 100 and center 62, so an anchor of 62 yields offsets [52, 37].
        /// </summary>
        private void ApplyFlashFrames(int?[] flashFrames)
        {
            GetOverlapRange(flashFrames, out var baseIndex, out var startFrame, out var endFrame);
            var detectedFlashes = VideoCollection.Items[baseIndex].DetectedFlashes;
            // Frame index to center on.
            var centerFrame = (startFrame + endFrame) / 2;
            var frameCount = VideoCollection.Items[baseIndex].Reader.FrameCount;
            var bestScore = double.MaxValue;
            int? anchorFrame = centerFrame;
            for (var i = 0; i < detectedFlashes.gpw(); i++)
            {
                var flash = detectedFlashes.DetectedFlashes[i];
                if (flash.gqa < startFrame || flash.gqa >= endFrame)
                    continue;
                var score = Math.Abs(flash.gqa - centerFrame) / frameCount;
                for (var j = 0; j < flashFrames.Length; j++)
                {
                    if (j == baseIndex)
                        continue;
                    var otherFlashes = VideoCollection.Items[j].DetectedFlashes.DetectedFlashes;
                    var nearest = FindNearestFlash(otherFlashes, flash.gqa);
                    score += Math.Abs(flash.gqa - nearest.gqa);
                }

                if (score < bestScore)
                {
                    bestScore = score;
                    anchorFrame = (int)Math.Round(flash.gqa);
                }
            }

            // A null flash frame gives a null offset through lifted subtraction.
            ApplyFrameOffsets(flashFrames.Select(x => anchorFrame - x).ToArray());
        }

        /// <summary>
        /// An offset below zero or not below the item's frame count is replaced by null in the
        /// caller's array itself. The array passed to ikv takes, for each item, the offset at that
        /// item's SourceIndex. For example, SourceIndex values [1, 0] with offsets [5, 7] give [7,
        /// 5].
        /// </summary>
        private void ApplyFrameOffsets(int?[] offsets)
        {
            for (var i = 0; i < offsets.Length; i++)
            {
                var offset = offsets[i];
                if (offset.HasValue && (offset.Value < 0 || offset.Value >= VideoCollection.Items[i].Reader.FrameCount))
                    offsets[i] = null;
                VideoCollection.Items[i].hsq(offsets[i]);
            }

            _videoReader.ikv(VideoCollection.Items.Select(x => offsets[x.SourceIndex]).ToArray());
        }

        /// <summary>
        /// Linear scan using strict less-than, so on ties the earliest flash wins.
        /// </summary>
        private DetectedFlash FindNearestFlash(IReadOnlyList<DetectedFlash> flashes, double frame)
        {
            var bestDistance = double.MaxValue;
            var bestIndex = 0;
            for (var i = 0; i < flashes.Count; i++)
            {
                var distance = Math.Abs(flashes[i].gqa - frame);
                if (!(distance < bestDistance))
                    continue;
                bestDistance = distance;
                bestIndex = i;
            }

            return flashes[bestIndex];
        }

        /// <summary>
        /// The base is the first entry equal to 0, or index 0 when none is. The range then narrows
        /// to the overlap of every non-null entry's span [value, value + FrameCount), starting from
        /// [0, base FrameCount).
        /// </summary>
        private void GetOverlapRange(int?[] offsets, out int baseIndex, out int startFrame, out int endFrame)
        {
            baseIndex = 0; // The index of the base video.
            for (var i = 0; i < offsets.Length; i++)
            {
                if (!offsets[i].HasValue || offsets[i] != 0)
                    continue;
                baseIndex = i;
                break;
            }

            startFrame = 0;
            endFrame = VideoCollection.Items[baseIndex].Reader.FrameCount;
            for (var i = 0; i < offsets.Length; i++)
            {
                if (!offsets[i].HasValue)
                    continue;
                startFrame = Math.Max(startFrame, offsets[i].Value);
                endFrame = Math.Min(endFrame, offsets[i].Value + VideoCollection.Items[i].Reader.FrameCount);
            }
        }

        /// <summary>
        /// The flash and sound handlers forward the same synchronizer property name, together with
        /// the shared state name.
        /// </summary>
        private void OnSyncByFlashPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == ResourceStrings.beu(-1791376404))
                OnPropertiesChanged(ResourceStrings.beu(-1791376404), ResourceStrings.beu(-1791376515));
        }

        private void OnSyncBySoundPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == ResourceStrings.beu(-1791376404))
                OnPropertiesChanged(ResourceStrings.beu(-1791376404), ResourceStrings.beu(-1791376515));
        }

        /// <summary>
        /// Groups are ordered by ascending dwj, and names come from VideoCollection.Items at the
        /// same positions as the results. For example, dwj values [2, 1, 2] for A, B, C give a
        /// group "B" and a group "A" and "C" joined by the name separator. The groups are then
        /// joined with a second separator.
        /// </summary>
        private string BuildCameraGroupsMessage(SyncResult[] results)
        {
            var groupKeys = results.Select(x => x.dwj).Distinct().OrderBy(x => x).ToList();
            var groups = Enumerable.Range(0, groupKeys.Count).Select(x => new StringBuilder()).ToList();
            for (var i = 0; i < results.Length; i++)
            {
                var group = groups[groupKeys.IndexOf(results[i].dwj)];
                if (group.Length > 0)
                    group.Append(ResourceStrings.beu(-1791363387));
                group.Append(VideoCollection.Items[i].VideoPanelScreen.Name);
            }

            return string.Format(MessageCatalog.jvz(),
                string.Join(ResourceStrings.beu(-1791367361), groups.Select(x => x.ToString())));
        }

        /// <summary>
        /// Lists the screen names of the items whose result has no offset, matching results to
        /// items by position.
        /// </summary>
        private string BuildMissingOffsetsMessage(SyncResult[] results)
        {
            var names = new List<string>();
            for (var i = 0; i < results.Length; i++)
            {
                if (!results[i].dwi.HasValue)
                    names.Add(VideoCollection.Items[i].VideoPanelScreen.Name);
            }

            return string.Format(MessageCatalog.jwg(), string.Join(ResourceStrings.beu(-1791363387), names));
        }

        /// <summary>
        /// Requires no sync running, more than one item, sound in every item and no item still
        /// pre-reading or converting.
        /// </summary>
        private bool CanSynchronizeBySound()
        {
            if (IsSynchronizing || !VideoCollection.HasMultipleItems)
                return false;
            if (!VideoCollection.Items.All(x => x.HasSound))
                return false;
            return !VideoCollection.Items.Any(x => x.IsPreReading || x.IsConverting);
        }

        public BackgroundPanel Background
        {
            get => _background;
            private set
            {
                // The evaluator is refreshed only when the panel actually changes. A null panel
                // also clears BackgroundEvaluation.
                if (SetPropertyValue(value, ref _background, ResourceStrings.beu(-1791376444)))
                    BackgroundEvaluation = Background?.Evaluation;
            }
        }

        public ICommand EditBackgroundCommand => _editBackgroundCommand;

        /// <summary>
        /// The second property name is the same one OnSyncFramePropertyChanged checks. Both
        /// handlers respond by raising the notification that OnActivating also raises.
        /// </summary>
        private void OnBackgroundPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == ResourceStrings.beu(-1791377197))
                BackgroundEvaluation = Background.Evaluation;
            else if (e.PropertyName == ResourceStrings.beu(-1791369348))
                OnPropertyChanged(ResourceStrings.beu(-1791376782));
        }

        public SyncFrameView SyncFrame
        {
            get => _syncFrame;
            private set => SetPropertyValue(value, ref _syncFrame, ResourceStrings.beu(-1791376459));
        }

        public ICommand EditSyncFrameCommand => _editSyncFrameCommand;

        /// <summary>
        /// While the sync-frame view is active, the rebuild is only recorded as pending.
        /// </summary>
        private void OnSyncFrameChanged(object sender, EventArgs e)
        {
            if (SyncFrame.IsActive)
            {
                _syncFrameChangedWhileActive = true;
                return;
            }

            RebuildPlayer();
        }

        /// <summary>
        /// When the watched property shows the view becoming active, the pending flag is reset.
        /// When it shows the view closing with pending changes, one rebuild runs. The flag is not
        /// cleared after that rebuild, only at the next activation.
        /// </summary>
        private void OnSyncFramePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == ResourceStrings.beu(-1791369348))
            {
                if (SyncFrame.IsActive)
                    _syncFrameChangedWhileActive = false;
                else if (_syncFrameChangedWhileActive)
                    RebuildPlayer();
                OnPropertyChanged(ResourceStrings.beu(-1791376782));
            }
            else if (e.PropertyName == ResourceStrings.beu(-1791376475))
            {
                RaiseRibbonTabsChanged();
            }
        }

        public CameraSettings CameraParameters => _cameraParameters;

        /// <summary>
        /// True while the background panel or the sync-frame view is active. Both are null, and so
        /// count as inactive, outside an activation.
        /// </summary>
        public bool IsSingleCameraView => (Background?.IsActive ?? false) || (SyncFrame?.IsActive ?? false);

        /// <summary>
        /// The evaluation and synchronizer names both re-raise the shared state name, refresh the
        /// ribbon and recheck their commands. That re-raise reaches the last branch, so any
        /// evaluation or sync state change also updates whether the interval is enabled.
        /// </summary>
        protected override void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            if (propertyName == ResourceStrings.beu(-1791376611))
            {
                OnPropertyChanged(ResourceStrings.beu(-1791376515));
                RaiseRibbonTabsChanged();
                _evaluateCombinedBackgroundCommand.InvalidateCanExecute();
            }
            else if (propertyName == ResourceStrings.beu(-1791376404))
            {
                OnPropertyChanged(ResourceStrings.beu(-1791376515));
                RaiseRibbonTabsChanged();
                _syncByFlashCommand.InvalidateCanExecute();
            }
            else if (propertyName == ResourceStrings.beu(-1791376515))
            {
                UpdateIntervalEnabled();
            }
        }

        /// <summary>
        /// SyncFrame exists only between OnActivating and OnDeactivating, so this command needs an
        /// active view.
        /// </summary>
        private void EditSyncFrame()
        {
            SyncFrame.IsActive = true;
        }
    }
}
