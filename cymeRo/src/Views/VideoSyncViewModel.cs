/*
 * Runs a module in which the user loads several video recordings, plays them side by side, aligns
 * them in time by flash or by sound, evaluates background images, trims an interval and exports. A
 * new file goes through AddVideos, optional conversion, PreReadVideoAsync, which registers one
 * source per camera in the shared _m_FrameRecorder, and then ReloadVideos. ReloadVideos rebuilds
 * the player and screens in RecreatePlayer and queues a resolution check. Each item's SourceIndex
 * is a position in that recorder and is kept contiguous on every add, move and removal. The
 * recorder and both editors exist only between OnActivating and OnDeactivating. The modified flag
 * is set whenever a player exists and is cleared by saving, and it decides whether discard prompts
 * appear.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using cytaRia;
using cymeRo.BusEvents;
using cymeRo.ViewModel;
using zensaNix;
using zensaNix.VideoPanel;
using TaskDialogInterop;

namespace Views
{
	internal sealed class VideoSyncViewModel : ModuleViewModelBase
	{
		/// <summary>
		/// Resource names that ResourceNamesForRibbonTabs chooses among; each is loaded once, when
		/// the type is initialized.
		/// </summary>
		public static readonly string ReadyStatus = EncryptedResourceLoader.GetString(382309758);

		public static readonly string SavingStatus = EncryptedResourceLoader.GetString(382309744);

		public static readonly string FlashSyncStatus = EncryptedResourceLoader.GetString(382309505);

		public static readonly string EvaluatingStatus = EncryptedResourceLoader.GetString(382309545);

		public static readonly string FlashSyncedStatus = EncryptedResourceLoader.GetString(382309575);

		public static readonly string DetectingFlashesStatus = EncryptedResourceLoader.GetString(382309584);

		public static readonly string SoundSyncPendingStatus = EncryptedResourceLoader.GetString(382309618);

		public static readonly string SoundSyncStatus = EncryptedResourceLoader.GetString(382309422);

		/// <summary>
		/// Multi-source frame store created on each activation; the player, the export, both
		/// editors and every item's SourceIndex refer to it.
		/// </summary>
		private FrameRecorder _m_FrameRecorder;
		private EventBus.Subscription<ExitingEventArgs> _m_SubscribeClose;
		private bool _m_IsBuilderTabSelected;
		private readonly ICommand _m_AddVideoCommand;
		private readonly ICommand ms_ClearAllCommand;
		/// <summary>
		/// Blocks reentrant runs of RemoveIncompatibleVideos while its loop is removing items.
		/// </summary>
		private bool _m_IsRemovingIncompatibleVideos;
		/// <summary>
		/// Read through IsModified and written only through SetModified, so a change notification
		/// is raised only when the value flips.
		/// </summary>
		private bool _m_IsModified;
		/// <summary>
		/// Current trim range, replaced by UpdateInterval on every player change; it is null while
		/// there is no player with frames, which also disables background evaluation.
		/// </summary>
		private FrameRangeModel _m_FrameRange;
		private EvaluationViewModel2 _m_BackgroundEvaluation;
		private readonly DelegateCommand _m_EvaluateCombinedBackgroundCommand;
		private FrameComputation _m_SyncByFlash;
		private ProgressViewModel _m_SyncBySound;
		private readonly DelegateCommand _m_SyncByFlashCommand;
		private readonly DelegateCommand _m_SyncBySoundCommand;
		private EvaluationViewModel _m_Background;
		private readonly ICommand ms_EditBackgroundCommand;
		private global::VideoSyncViewModel _m_SyncFrame;
		private readonly ICommand _m_EditSyncFrameCommand;
		/// <summary>
		/// Set when the sync frame changes while its editor is active, so the player is rebuilt
		/// once after the editor closes rather than during editing.
		/// </summary>
		private bool _m_IsPlayerReloadPending;
		/// <summary>
		/// Quality passed to OpenVideoWorkflow.BeginConvertVideo when a multi-camera file is
		/// converted; it defaults to 80.
		/// </summary>
		private int ms_JpegCompressionQuality = 80;

		public override IEnumerable<string> ResourceNamesForRibbonTabs
		{
			get
			{
				// While an operation runs, a single busy tab is yielded, checked in the order
				// sync, background evaluation, saving, flash detection. Sound sync reports the
				// pending name until its progress model exists. Otherwise the three idle tabs are
				// yielded.
				if (IsSynchronizing) {
					yield return SyncBySound != null
						             ? SoundSyncStatus
						             : SoundSyncPendingStatus;
					yield break;
				}

				if (IsEvaluatingBackground) {
					yield return EvaluatingStatus;
					yield break;
				}

				if (Save.IsSaving) {
					yield return SavingStatus;
					yield break;
				}

				if (SyncFrame?.IsDetectingFlashes ?? false) {
					yield return DetectingFlashesStatus;
					yield break;
				}

				yield return ReadyStatus;
				yield return FlashSyncStatus;
				yield return FlashSyncedStatus;
			}
		}

		public override bool AreRibbonTabsModal
		{
			get
			{
				// Modal under exactly the conditions that make ResourceNamesForRibbonTabs yield a
				// single busy tab.
				if (IsEvaluatingBackground
				    || Save.IsSaving
				    || IsSynchronizing) {
					return true;
				}

				return SyncFrame?.IsDetectingFlashes ?? false;
			}
		}

		public VideoSyncViewModel()
		{
			// Save and the commands are built here, but the frame recorder and the editors are
			// created only in OnActivating, so handlers that use them assume the module is active.
			Save = new VideoExportViewModel(VideoCollection);

			_m_AddVideoCommand = new DelegateCommand(AddVideos, null);
			ms_ClearAllCommand = new DelegateCommand(ClearAllVideos, null);
			ms_EditBackgroundCommand = new DelegateCommand(EditBackground, null);
			_m_EditSyncFrameCommand = new DelegateCommand(EditSyncFrame, null);
			_m_EvaluateCombinedBackgroundCommand = new DelegateCommand(EvaluateCombinedBackground, CanEvaluateBackground);
			_m_SyncByFlashCommand = new DelegateCommand(SynchronizeByFlash, CanSyncByFlash);
			_m_SyncBySoundCommand = new DelegateCommand(SynchronizeBySound, CanSyncBySound);

			// Any change to the collection rebuilds the screen list and recomputes the unsync
			// errors of all items.
			VideoCollection.AddChangedHandler((a, c) =>
				                                  {
					                                  UpdateScreens();
					                                  ItemExtensions.UpdateUnsyncErrors(VideoCollection);
				                                  });

			VideoCollection.PropertyChanged += OnVideoCollectionPropertyChanged;

			Save.PropertyChanged += (a, c) =>
				                        {
					                        // Only this Save property is forwarded: it refreshes
					                        // the ribbon properties and raises the name that
					                        // OnPropertyChanged turns into UpdateIntervalEnabled.
					                        if(c.PropertyName == EncryptedResourceLoader.GetString(382310245)) {
						                        RaiseRibbonOpenProperties();
						                        OnPropertyChanged(EncryptedResourceLoader.GetString(382310262));
					                        }
				                        };

			Save.AddSaveCompletedHandler(OnSaveCompleted);

			CameraParameters.AddChanged(OnCameraParametersChanged);
		}

		public bool IsBuilderTabSelected
		{
			get => _m_IsBuilderTabSelected;
			set => SetPropertyValue(value, ref _m_IsBuilderTabSelected, EncryptedResourceLoader.GetString(382309450));
		}

		public override string WindowTitle
		{
			get
			{
				// The second suffix is appended only while the module holds unsaved work.
				var windowTitle = base.WindowTitle + EncryptedResourceLoader.GetString(382309487);

				if (IsModified()) {
					windowTitle += EncryptedResourceLoader.GetString(382309496);
				}

				return windowTitle;
			}
		}

		protected override void OnActivating()
		{
			// The recorder has to exist before Save.VideoReader is set and before Background and
			// SyncFrame are built, because all three are given it.
			base.OnActivating();
			IsBuilderTabSelected = true;
			_m_FrameRecorder = new FrameRecorder();
			Save.VideoReader = _m_FrameRecorder;

			Background = new EvaluationViewModel(_m_FrameRecorder);
			Background.AddResetHandler(OnBackgroundReset);
			Background.PropertyChanged += OnBackgroundPropertyChanged;
			SyncFrame = new global::VideoSyncViewModel(_m_FrameRecorder);
			SyncFrame.AddFrameChangedHandler(OnSyncFrameChanged);
			SyncFrame.PropertyChanged += OnSyncFramePropertyChanged;
			// Raises the name that the editor property handlers also raise, so bindings re-read it
			// now that both editors exist.
			OnPropertyChanged(EncryptedResourceLoader.GetString(382310285));
			var bus = ServiceLocator.GetService<EventBus>();
			// The subscription is null when no event bus is registered; OnDeactivating checks this
			// before unsubscribing.
			_m_SubscribeClose = bus?.Subscribe<ExitingEventArgs>(OnApplicationExit);
		}

		protected override void OnDeactivating(CancelEventArgs e)
		{
			// Leaves full screen first so the discard dialog is not hidden behind it.
			ScreenManager.ClearFullScreen();
			if (!ConfirmDiscardChanges(LocalizedStrings3.LocalizedText015(),
				    EncryptedResourceLoader.GetString(382310292), false)) {
				// Declining keeps the module active with all videos, editors and the player
				// untouched.
				e.Cancel = true;
				return;
			}

			if (_m_SubscribeClose != null) {
				var bus = ServiceLocator.GetService<EventBus>();
				bus?.Unsubscribe(_m_SubscribeClose);
			}

			ClearAllVideosInternal();

			// References are taken before the properties are set to null, so the objects can still
			// be disposed after bindings stop seeing them.
			var disposables = new IDisposable[] {
				Background,
				SyncFrame,
				Playback.Player,
				_m_FrameRecorder
			};

			Background = null;
			SyncFrame = null;

			Save.Player = Playback.Player = null;
			// With no player, UpdateInterval clears the range and hides the time track.
			UpdateInterval();
			Save.VideoReader = null;
			Save.ChannelFactory = null;

			ApplicationHelpers.DisposeAll(disposables);

			VideoCollection.Clear();
			RaiseRibbonOpenProperties();

			// Clears the flag so the title and the discard checks start fresh on the next
			// activation.
			SetModified(false);
			base.OnDeactivating(e);
		}

		protected override void OnSuspending()
		{
			ScreenManager.ClearFullScreen();
			base.OnSuspending();
		}

		private void OnApplicationExit(ExitingEventArgs e)
		{
			// Asks only when no other handler has already cancelled the exit; choosing to keep the
			// work cancels it.
			if (!e.Cancel) {
				var discard = ConfirmDiscardChanges(LocalizedStrings3.LocalizedText013(),
					EncryptedResourceLoader.GetString(382310313), true);
				e.Cancel = !discard;
			}
		}

		/// <summary>
		/// Raises both ribbon-related property names together; it is called whenever saving,
		/// evaluation, sync or the sync editor changes state.
		/// </summary>
		private void RaiseRibbonOpenProperties()
		{
			OnPropertiesChanged(new[] {
				EncryptedResourceLoader.GetString(382310327),
				EncryptedResourceLoader.GetString(382310358)
			});
		}

		public ScreenLayoutViewModel ScreenManager { get; } = new ScreenLayoutViewModel();

		public void SwapVideoPanels(VideoPanelScreen oldScreen, VideoPanelScreen newScreen)
		{
			// oldScreen must carry a video item in its Tag, otherwise the method throws. Dropping
			// onto a screen without an item removes the old video instead of swapping.
			var oldItem = oldScreen?.Tag as VideoSourceViewModel;
			if (oldItem == null) {
				throw new ArgumentOutOfRangeException(EncryptedResourceLoader.GetString(382310397));
			}

			var newItem = newScreen?.Tag as VideoSourceViewModel;
			if (newItem == null) {
				RemoveVideo(oldItem);
			}
			else {
				var i = VideoCollection.IndexOf(newItem);
				if (i >= 0) {
					// Moves the old item to the target's position; only a registered item
					// (SourceIndex >= 0) makes the recorder change.
					VideoCollection.MoveItem(i, oldItem);
					if (oldItem.SourceIndex >= 0) {
						// Registered items in their new collection order, e.g. SourceIndex values
						// [0,1,2] become [2,0,1] after moving the last item to the front.
						var indices = VideoCollection.Items.Where(a => a.SourceIndex >= 0).ToList();
						// The recorder receives {2,0,1} for that example, so its sources follow
						// the collection order.
						_m_FrameRecorder.Reorder(indices.Select(a => a.SourceIndex).ToArray());
						// Renumbers the items to their list positions, turning the example back
						// into 0,1,2 so they match the reordered recorder.
						indices.ForEach(a => a.SourceIndex = indices.IndexOf(a));
						ReloadVideos();
					}
				}
			}
		}

		private void UpdateScreens()
		{
			// Items without a screen, such as ones whose screen was detached during a rebuild, are
			// left out.
			ScreenManager.Screens = VideoCollection.Items
			                                       .Select(a => a.VideoPanelScreen)
			                                       .Where(a => a != null)
			                                       .ToArray();
		}

		public ItemSelectionViewModel VideoCollection { get; } = new ItemSelectionViewModel();

		#region AddVideoCommand

		public ICommand AddVideoCommand => _m_AddVideoCommand;

		/// <summary>
		/// async void command handler. A null file name means the picker was cancelled. The item is
		/// added at once with a placeholder screen named after the file, so it shows while
		/// converting or pre-reading. Every failure later on removes it again.
		/// </summary>
		private async void AddVideos()
		{
			var item = new VideoSourceViewModel();
			item.FileName = OpenVideoWorkflow.SelectFileName(out var multiCamera);
			if (item.FileName == null)
				return;

			item.AttachScreen(
				new VideoPanelScreen {
					Name = Path.GetFileNameWithoutExtension(item.FileName)
				},
				null,
				null);

			item.PropertyChanged += OnVideoPropertyChanged;
			VideoCollection.Add(item);

			if (multiCamera) {
				// Cancel if conversion is cancelled.
				if (!await ConvertVideoAsync(item)) {
					RemoveVideo(item);
					return;
				}
			}

			var openSuccess = false;

			// A null reader is treated the same as a failed pre-read, so the item is removed
			// below.
			item.Reader = OpenVideoWorkflow.OpenVideo(item.FileName);
			if (item.Reader != null) {
				openSuccess = await PreReadVideoAsync(item);
			}

			// Check if reading video is OK.
			if (openSuccess) {
				ReloadVideos();
			}
			else {
				// Cancel operation and remove item if video is corrupted or I/O failed.
				RemoveVideo(item);
			}
		}

		/// <summary>
		/// The TaskViewModel is attached only while waiting, so the item shows conversion progress.
		/// On success the item switches to the converted file, which is the one opened next. A null
		/// conversion item counts as failure.
		/// </summary>
		private async Task<bool> ConvertVideoAsync(VideoSourceViewModel item)
		{
			var conversionItemResult = false;
			var conversionItem = OpenVideoWorkflow.BeginConvertVideo(item.FileName, JpegCompressionQuality, true);
			if (conversionItem != null) {
				item.ConversionTask = new TaskViewModel(conversionItem);
				conversionItemResult = await conversionItem.WaitUntilConverted();
				item.ConversionTask = null;
			}

			if (conversionItemResult) {
				item.FileName = conversionItem.DestinationFileName;
			}

			return conversionItemResult;
		}

		private async Task<bool> PreReadVideoAsync(VideoSourceViewModel item)
		{
			// A recording with no preferred channel is rejected before any reading or
			// registration.
			var channelCount = FrameExtensions.GetPreferredChannelCount(item.Reader.GetRecordingInfo());
			if (channelCount == 0) {
				ViewModelHelper.SafeShowError(LocalizedStrings3.LocalizedText059(),
					EncryptedResourceLoader.GetString(382309691));
				return false;
			}

			TimeSpan?[,] frameTimes = null;
			// Frame times are read only for files that were not converted or that have depth;
			// otherwise frameTimes stays null and AddSource gets no times.
			if (!item.IsVideoConverted || item.HasDepthChannel) {
				item.IsPreReading = true;
				var cancellationToken = item.OpenCancellationToken;
				var reader = item.Reader;
				// The reader and token are copied into locals, so the background thread does not
				// read the item's properties.
				frameTimes = await Task.Run(() => ReadFrameTimes(reader, cancellationToken));
				item.IsPreReading = false;
				if (cancellationToken.IsCancellationRequested)
					return false;
			}

			// The first camera is registered as the item itself, with camera index 0.
			var times = GetCameraFrameTimes(frameTimes, 0);
			item.SourceIndex = _m_FrameRecorder.AddSource(item.Reader, 0, times);
			if (item.SourceIndex >= 0) {
				// The new item is selected only when another item already holds the selection.
				if (VideoCollection.HasSelection && !item.IsSelected)
					item.IsSelected = true;

				item.CameraIndex = 0;
				var index = VideoCollection.IndexOf(item);
				var cameraIndex = 1;
				// Each further camera gets its own item, inserted right after the previous one, so
				// the cameras of one file stay adjacent. With channelCount 3 and the item at index
				// 4, cameras 1 and 2 go to 5 and 6. A camera whose item cannot be created is
				// skipped, but the camera index still advances.
				while (cameraIndex < channelCount) {
					var video = CreateVideoFromPath(item.FileName, cameraIndex++, frameTimes);
					if (video != null) {
						video.PropertyChanged += OnVideoPropertyChanged;
						VideoCollection.Insert(++index, video);
					}
				}

				return true;
			}

			// A negative SourceIndex means the recorder refused the source.
			ViewModelHelper.SafeShowError(LocalizedStrings3.LocalizedText059(), LocalizedStrings3.LocalizedText010());
			return false;
		}

		private TimeSpan?[,] ReadFrameTimes(IFrameSource videoReader, CancellationToken cancellationToken)
		{
			try {
				// The callback makes the build stop once cancellation is requested. An exception
				// thrown while cancelled becomes null; any other exception reaches the awaiting
				// PreReadVideoAsync.
				return FrameExtensions.BuildInterpolatedTimes(videoReader, j => !cancellationToken.IsCancellationRequested);
			}
			catch when (cancellationToken.IsCancellationRequested) {
				return null;
			}
		}

		/// <summary>
		/// Opens a separate reader on the same file for one camera. It returns null when the file
		/// cannot be opened or the recorder refuses the source, and disposes the item in the latter
		/// case.
		/// </summary>
		private VideoSourceViewModel CreateVideoFromPath(string fileName, int cameraIndex, TimeSpan?[,] frameTimes)
		{
			var item = new VideoSourceViewModel();
			item.FileName = fileName;
			item.Reader = OpenVideoWorkflow.OpenVideo(item.FileName);
			if (item.Reader != null) {
				var times = GetCameraFrameTimes(frameTimes, cameraIndex);

				var sourceIndex = _m_FrameRecorder.AddSource(item.Reader, cameraIndex, times);
				if (sourceIndex >= 0) {
					item.CameraIndex = cameraIndex;
					item.SourceIndex = sourceIndex;
					return item;
				}

				item.Dispose();
			}

			return null;
		}

		private TimeSpan?[] GetCameraFrameTimes(TimeSpan?[,] frameTimes, int cameraIndex)
		{
			if (frameTimes != null) {
				// Takes column cameraIndex of the table, where dimension 0 is the frame index; a
				// 100×2 table gives 100 times for camera 1.
				var copy = Enumerable.Range(0, frameTimes.GetLength(0))
				                     .Select(index => frameTimes[index, cameraIndex])
				                     .ToArray();
				return copy;
			}

			return null;
		}

		/// <summary>
		/// Returns at once for an item that is not in the collection, so removing an item twice
		/// does nothing.
		/// </summary>
		private void RemoveVideo(VideoSourceViewModel item)
		{
			if (!VideoCollection.Items.Contains(item))
				return;

			if (Playback.IsVideoOpen)
				Playback.Pause();

			// The item leaves the collection and is unhooked, its conversion is cancelled and it
			// is disposed before the recorder changes.
			VideoCollection.Remove(item);
			item.PropertyChanged -= OnVideoPropertyChanged;
			item.CancelConversion();
			item.Dispose();

			if (item.SourceIndex >= 0) {
				_m_FrameRecorder.RemoveSource(item.SourceIndex);
				foreach (var i in VideoCollection.Items) {
					// Removing a source shifts all later sources down by one; removing SourceIndex
					// 1 from 0,1,2,3 turns 2 and 3 into 1 and 2, keeping indices contiguous.
					if (i.SourceIndex > item.SourceIndex) {
						i.SourceIndex = i.SourceIndex - 1;
					}
				}
				// The player is rebuilt only when a registered source was removed.
				ReloadVideos();
			}
		}

		#endregion

		#region ClearAllCommand

		public ICommand ClearAllCommand => ms_ClearAllCommand;

		private void ClearAllVideos()
		{
			// Asks only when there are items, and ConfirmDiscardChanges asks only when there is
			// unsaved work.
			if (VideoCollection.Items.Count > 0
			    && ConfirmDiscardChanges(LocalizedStrings3.LocalizedText014(),
				    EncryptedResourceLoader.GetString(382310165), false)) {
				ClearAllVideosInternal();
			}
		}

		private void ClearAllVideosInternal()
		{
			if (Playback.IsVideoOpen)
				Playback.Pause();

			// Items are copied before the collection is cleared, so they can still be cancelled
			// and disposed afterwards.
			var items = VideoCollection.Items.ToArray();
			VideoCollection.Clear();

			// Removes index 0 until the recorder is empty, because each removal shifts the
			// remaining sources down.
			while (_m_FrameRecorder.SourceCount() > 0)
				_m_FrameRecorder.RemoveSource(0);
			foreach (var i in items) {
				i.CancelConversion();
				i.Dispose();
			}

			// With no sources left, RecreatePlayer builds no player, clears the interval and
			// resets the modified flag.
			ReloadVideos();
		}

		#endregion

		#region JpegCompressionQuality

		/// <summary>
		/// Affects only conversions started after the change.
		/// </summary>
		public int JpegCompressionQuality
		{
			get => ms_JpegCompressionQuality;
			set => SetPropertyValue(value, ref ms_JpegCompressionQuality, EncryptedResourceLoader.GetString(382310386));
		}

		#endregion

		#region Handling media conversion

		private void RemoveIncompatibleVideos()
		{
			if (_m_IsRemovingIncompatibleVideos)
				return;

			_m_IsRemovingIncompatibleVideos = true;
			// Walks from the end so removals do not shift items not yet visited. Item i is removed
			// when any earlier item differs in depth or color resolution, so earlier items set the
			// reference and later ones give way. Index 0 has no earlier item and is never checked.
			for (var i = VideoCollection.Items.Count - 1; i > 0; --i) {
				var item = VideoCollection.Items[i];
				if (VideoCollection.Items.Take(i).Any(
					    a => !HaveSameResolution(item.DepthChannel, a.DepthChannel)
					         || !HaveSameResolution(item.ColorChannel, a.ColorChannel))) {
					RemoveVideo(item);
					// Only the first camera of a file shows the error, so a removed multi-camera
					// file reports once.
					if (item.CameraIndex == 0) {
						// Error for user.
						ViewModelHelper.SafeShowError(
							LocalizedStrings3.LocalizedText059(),
							LocalizedStrings3.LocalizedText012());
					}
				}
			}
			_m_IsRemovingIncompatibleVideos = false;
		}

		private static bool HaveSameResolution(DeviceSource first, DeviceSource second)
		{
			// A missing channel on either side counts as compatible, so a video without depth does
			// not clash with one that has it.
			if (first == null || second == null)
				return true;

			if (first.GetSettingsWidth() != second.GetSettingsWidth())
				return false;

			return first.GetSettingsHeight() == second.GetSettingsHeight();
		}

		private void ReloadVideos()
		{
			// The player is rebuilt at once, while the resolution check is queued on the main
			// thread.
			RecreatePlayer();
			ViewModelHelper.BeginInvokeOnMainThread(RemoveIncompatibleVideos);
		}

		private void OnVideoCollectionPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// Reacts to one collection property only and pushes the current selection to the
			// editors and the camera parameters.
			if (e.PropertyName != EncryptedResourceLoader.GetString(382310184))
				return;

			// A selection leaves full screen so the selected video is visible.
			if (VideoCollection.Selection != null)
				ScreenManager.ClearFullScreen();

			// The editors are null while the module is inactive, so they are updated only when
			// present.
			if (Background != null)
				Background.Video = VideoCollection.Selection;

			if (SyncFrame != null)
				SyncFrame.Video = VideoCollection.Selection;

			CameraParameters.Video = VideoCollection.Selection;
		}

		private void OnVideoPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// This property feeds RequiresSyncCheck, so the background command is asked again
			// whether it can run.
			if (e.PropertyName == EncryptedResourceLoader.GetString(382310200)) {
				ItemExtensions.UpdateUnsyncErrors(VideoCollection);
				_m_EvaluateCombinedBackgroundCommand.InvalidateCanExecute();
			}
		}

		#endregion

		#region Playback

		public PlaybackController Playback { get; } = new PlaybackController();

		private void RecreatePlayer()
		{
			// The player is rebuilt from scratch. The position is saved only if a frame was
			// showing. The old player's children and every item's screen are disposed before the
			// new player is built.
			var videos = VideoCollection.Items.Where(a => a.SourceIndex >= 0).ToList();

			var player = Playback.Player;
			object playbackState = player != null && player.FrameIndex >= 0
				                       ? Playback.SavePlaybackState()
				                       : null;

			var oldPlayer = Playback.Player;
			Playback.Player = null;
			ApplicationHelpers.DisposeChildren(oldPlayer);

			foreach (var video in videos) {
				var screen = video.VideoPanelScreen;
				video.AttachScreen(null, null, null);
				DisposableHelper.SafeDispose(screen);
			}

			// A player is built only when the recorder has sources with frames; otherwise
			// Playback.Player stays null.
			if (_m_FrameRecorder.SourceCount() > 0 && _m_FrameRecorder.FrameCount > 0) {
				var channelFactory = CreateChannelFactory();
				Playback.Player = OpenVideoWorkflow.CreatePlayer(_m_FrameRecorder, channelFactory, true);

				// Tracks are grouped by product id, which is matched to SourceIndex below, so each
				// group holds the channels of one video.
				var groups = Playback.Player.GetTracks()
				                     .OfType<UndistortedFrameSource>()
				                     .GroupBy(a => a.GetProductId())
				                     .ToList();
				foreach (var group in groups) {
					// Single expects exactly one registered video for each group key.
					var video = videos.Single(a => a.SourceIndex == group.Key);
					AttachChannels(video, group.ToList());
				}

				UpdateScreens();
				if (playbackState != null)
					Playback.Player.RestoreState(playbackState);

				Save.ChannelFactory = channelFactory;
			}

			Save.Player = Playback.Player;
			UpdateInterval();
			_m_EvaluateCombinedBackgroundCommand.InvalidateCanExecute();
			_m_SyncByFlashCommand.InvalidateCanExecute();
			_m_SyncBySoundCommand.InvalidateCanExecute();
			// Any existing player counts as unsaved work, so an add, sync or background change
			// marks the module modified.
			SetModified(Playback.Player != null);
		}

		private CodecFactory CreateChannelFactory()
		{
			var cache = new CameraCalibrationCache();

			// Streams missing from the recording info (index < 0) are skipped. The depth stream
			// gets each video's depth background replacement; the color stream gets the color
			// background, the camera parameters and the rotation, keyed by SourceIndex.
			var depthIndex = FrameExtensions.FindStreamIndex(_m_FrameRecorder.GetRecordingInfo(), SensorType.Depth);
			if (depthIndex >= 0) {
				foreach (var video in VideoCollection.Items) {
					cache.SetCalibrationData(depthIndex, video.SourceIndex, video.DepthBackgroundDataReplacement);
				}
			}

			var colorIndex = FrameExtensions.FindStreamIndex(_m_FrameRecorder.GetRecordingInfo(), SensorType.Color);
			if (colorIndex >= 0) {
				foreach (var video in VideoCollection.Items) {
					cache.SetCalibrationData(colorIndex, video.SourceIndex, video.ColorBackgroundDataReplacement);
					cache.SetCameraParameters(colorIndex, video.SourceIndex, video.CameraParameters);
					cache.SetVideoRotation(colorIndex, video.SourceIndex, video.VideoRotation);
				}
			}

			return cache;
		}

		private void AttachChannels(VideoSourceViewModel video, IReadOnlyList<UndistortedFrameSource> channels)
		{
			// The channels are given to the item before Background applies background images to
			// it.
			video.SetChannels(channels);
			Background.ApplyBackgroundImages(video);

			var name = Path.GetFileNameWithoutExtension(video.FileName);
			// The camera number is appended only for files with more than one preferred channel,
			// shown one-based: CameraIndex 0 appears as 1.
			if (video.CameraIndex >= 0) {
				if (FrameExtensions.GetPreferredChannelCount(video.Reader.GetRecordingInfo()) > 1) {
					name += string.Format(EncryptedResourceLoader.GetString(382310213), video.CameraIndex + 1);
				}
			}

			var screen = OpenVideoWorkflow.CreateVideoScreen(channels, name);
			// The primary channel name is passed as the settings channel only when some channel
			// reports its own settings.
			var settingsChannelName = channels.OfType<DeviceSource>().Any(a => a.HasAgvSettings())
				                          ? screen.PrimaryChannel.Name
				                          : null;
			video.AttachScreen(screen, settingsChannelName, Playback);
		}

		public bool IsProcessingVideos => IsEvaluatingBackground || Save.IsSaving || IsSynchronizing;

		private bool IsModified()
		{
			return _m_IsModified;
		}

		private void SetModified(bool value)
		{
			if (value != _m_IsModified) {
				_m_IsModified = value;
				OnPropertyChanged(EncryptedResourceLoader.GetString(382310231));
			}
		}

		#endregion

		#region Interval and saving

		public VideoTrimmingViewModel Interval { get; } = new VideoTrimmingViewModel();

		public TimeTrackSelectionViewModel TimeTrackSelection { get; } = new TimeTrackSelectionViewModel();

		public VideoExportViewModel Save { get; }

		private void OnSaveCompleted(object sender, EventArgs eventArgs)
		{
			SetModified(false);
		}

		private bool ConfirmDiscardChanges(string content, string discardButtonText, bool showWarningIcon)
		{
			// Without unsaved work, or without a dialog service, the caller proceeds without
			// asking.
			if (!IsModified())
				return true;

			var dialogService = ServiceLocator.GetService<IDialogService>();
			if (dialogService == null)
				return true;

			var options = new TaskDialogOptions {
				Owner = ServiceLocator.GetRequiredService<IAppHost>().GetMainWindow(),
				Title = EncryptedResourceLoader.GetString(382310045),
				Content = content,
				CustomButtons = new[] {
					EncryptedResourceLoader.GetString(382310055),
					discardButtonText
				}
			};
			if (showWarningIcon)
				options.MainIcon = VistaTaskDialogIcon.Warning;

			// Custom button 1 is the caller's discard button; any other result, including closing
			// the dialog, keeps the work.
			return dialogService.ShowTaskDialog(options).CustomButtonResult == 1;
		}

		private void UpdateInterval()
		{
			// A new range is built over the player's full length each time. If the previous range
			// had been narrowed, its start and end carry over, so a 100–500 selection survives a
			// rebuild.
			if (Playback.Player?.FrameCount > 0) {
				var range = new FrameRangeModel(Playback.Player.FrameCount, false);
				if (_m_FrameRange?.IsFullInterval() == false) {
					range.SetStart(_m_FrameRange.Interval.GetStart());
					range.SetEnd(_m_FrameRange.Interval.GetEnd());
				}

				_m_FrameRange = range;
				_m_FrameRange.AddIntervalChanged(OnIntervalChanged);
				// Fires once at once, so Save.Interval matches the new range before any user edit.
				OnIntervalChanged(_m_FrameRange, EventArgs.Empty);
				Interval.SetModel(range, Playback.Player);
				TimeTrackSelection.SetModel(range);
				TimeTrackSelection.IsVisible = true;
			}
			else {
				_m_FrameRange = null;
				Interval.SetModel(null, null);
				TimeTrackSelection.IsVisible = false;
				TimeTrackSelection.SetModel(null);
			}

			UpdateIntervalEnabled();
		}

		private void UpdateIntervalEnabled()
		{
			// The trim control is enabled only when nothing is being processed and the player has
			// frames.
			Interval.IsEnabled = !IsProcessingVideos
			                     && Playback.Player != null
			                     && Playback.Player.FrameCount > 0;
		}

		private void OnIntervalChanged(object sender, EventArgs e)
		{
			Save.Interval = _m_FrameRange?.Interval;
		}

		#endregion

		#region EvaluateCombinedBackgroundCommand

		public EvaluationViewModel2 BackgroundEvaluation
		{
			get => _m_BackgroundEvaluation;
			private set
			{
				// Unhooks the old evaluation before replacing it, so only the current one forwards
				// property changes.
				if (_m_BackgroundEvaluation != null)
					_m_BackgroundEvaluation.PropertyChanged -= OnBackgroundEvaluationPropertyChanged;

				SetPropertyValue(value, ref _m_BackgroundEvaluation, new[] {
					EncryptedResourceLoader.GetString(382310065),
					EncryptedResourceLoader.GetString(382310102)
				});

				if (_m_BackgroundEvaluation != null)
					_m_BackgroundEvaluation.PropertyChanged += OnBackgroundEvaluationPropertyChanged;
			}
		}

		public bool IsEvaluatingBackground => BackgroundEvaluation?.IsEvaluating ?? false;

		public ICommand EvaluateCombinedBackgroundCommand => _m_EvaluateCombinedBackgroundCommand;

		private bool CanEvaluateBackground()
		{
			// Needs no running evaluation, an existing range (so a player with frames), at least
			// one item, and no pending sync check.
			if (IsEvaluatingBackground || _m_FrameRange == null)
				return false;

			if (!VideoCollection.Items.Any())
				return false;

			return !ItemExtensions.RequiresSyncCheck(VideoCollection);
		}

		private async void EvaluateCombinedBackground()
		{
			// Checked again because the command may run after state has changed.
			if (!CanEvaluateBackground())
				return;

			var channels = new List<UndistortedFrameSource>();
			// Channel order is depth then color for each item in collection order; the results are
			// matched by this position.
			foreach (var video in VideoCollection.Items) {
				if (video.HasDepthChannel)
					channels.Add(video.DepthChannel);
				if (video.HasColorChannel)
					channels.Add(video.ColorChannel);
			}

			IReadOnlyList<PixelBufferPair> results;
			// While the evaluation exists, IsEvaluatingBackground can report busy; the property is
			// cleared before the using block disposes the evaluation.
			using (BackgroundEvaluation = new EvaluationViewModel2()) {
				results = await BackgroundEvaluation.EvaluateAsync(Playback.Player, channels, _m_FrameRange.Interval);
				BackgroundEvaluation = null;
			}

			if (results != null) {
				// Zip pairs each result with its channel and stops at the shorter list. The result
				// goes to whichever item owns that channel as depth or as color.
				foreach (var pair in channels.Zip(results, (channel, data) => (Channel: channel, Data: data))) {
					var video = VideoCollection.Items.SingleOrDefault(a => a.DepthChannel == pair.Channel);
					if (video != null)
						video.DepthBackgroundDataReplacement = pair.Data;

					video = VideoCollection.Items.SingleOrDefault(a => a.ColorChannel == pair.Channel);
					if (video != null)
						video.ColorBackgroundDataReplacement = pair.Data;
				}

				// Null results leave the items and the player unchanged.
				RecreatePlayer();
			}
		}

		private void OnBackgroundEvaluationPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// Forwards one evaluation property as this model's own evaluation property name.
			if (e.PropertyName == EncryptedResourceLoader.GetString(382307110))
				OnPropertyChanged(EncryptedResourceLoader.GetString(382310102));
		}

		#endregion

		#region Synchronization

		public FrameComputation SyncByFlash
		{
			get => _m_SyncByFlash;
			private set
			{
				// Same swap pattern as BackgroundEvaluation: unhook the old model, set the value,
				// hook the new one.
				if (_m_SyncByFlash != null)
					_m_SyncByFlash.PropertyChanged -= OnSyncByFlashPropertyChanged;

				SetPropertyValue(value, ref _m_SyncByFlash, new[] {
					EncryptedResourceLoader.GetString(382310137),
					EncryptedResourceLoader.GetString(382309895)
				});

				if (_m_SyncByFlash != null)
					_m_SyncByFlash.PropertyChanged += OnSyncByFlashPropertyChanged;
			}
		}

		public ProgressViewModel SyncBySound
		{
			get => _m_SyncBySound;
			private set
			{
				if (_m_SyncBySound != null)
					_m_SyncBySound.PropertyChanged -= OnSyncBySoundPropertyChanged;

				SetPropertyValue(value, ref _m_SyncBySound, new[] {
					EncryptedResourceLoader.GetString(382309905),
					EncryptedResourceLoader.GetString(382309895)
				});

				if (_m_SyncBySound != null)
					_m_SyncBySound.PropertyChanged += OnSyncBySoundPropertyChanged;
			}
		}

		public bool IsSynchronizing
		{
			get
			{
				if (SyncByFlash?.IsSynchronizing ?? false)
					return true;

				return SyncBySound?.IsSynchronizing ?? false;
			}
		}

		public ICommand SyncByFlashCommand => _m_SyncByFlashCommand;

		public ICommand SyncBySoundCommand => _m_SyncBySoundCommand;

		private bool CanSyncByFlash()
		{
			// Needs at least two items, all with a color channel, and no sync already running.
			if (IsSynchronizing)
				return false;

			if (VideoCollection.HasMultipleItems)
				return VideoCollection.Items.All(a => a.HasColorChannel);

			return false;
		}

		private async void SynchronizeByFlash()
		{
			var channels = new List<DeviceSource>();
			var fileNames = new List<string>();
			var readers = new List<IFrameSource>();
			foreach (var video in VideoCollection.Items) {
				if (video.HasDepthChannel)
					channels.Add(video.DepthChannel);

				if (video.HasColorChannel) {
					channels.Add(video.ColorChannel);
					// One file and reader entry per file: consecutive cameras of one file share an
					// entry, but camera 0 always starts a new one, so the same file loaded twice
					// still gets two.
					if (fileNames.Count == 0
					    || !string.Equals(fileNames[fileNames.Count - 1], video.FileName)
					    || video.CameraIndex == 0) {
						fileNames.Add(video.FileName);
						readers.Add(video.Reader);
					}
				}
			}

			// Offsets are cleared before detection, so it runs on the unaligned timeline.
			ResetSyncOffsets();

			Action showResult = null;
			using (SyncByFlash = new FrameComputation(fileNames, readers)) {
				var flashes = await SyncByFlash.ComputeFramesAsync(
					Playback.Player,
					channels,
					VideoCollection.Items.Select(a => a.DetectedFlashes).ToList().AsReadOnly());

				// Results line up with VideoCollection.Items by position and replace each item's
				// earlier detection.
				if (flashes != null) {
					for (var i = 0; i < flashes.Count; i++) {
						VideoCollection.Items[i].DetectedFlashes = flashes[i];
					}

					// Any video without flashes, or without a pending frame, stops the sync with
					// an error; otherwise offsets are applied, and a video with only one flash
					// adds an informational message.
					if (flashes.Any(a => a.FlashCount() == 0)) {
						showResult = () => ViewModelHelper.SafeShowError(
							             LocalizedStrings3.LocalizedText083(),
							             LocalizedStrings3.LocalizedText061());
					}
					else if (flashes.Any(a => !a.GetPendingIndex().HasValue)) {
						showResult = () => ViewModelHelper.SafeShowError(
							             LocalizedStrings3.LocalizedText083(),
							             LocalizedStrings3.LocalizedText024());
					}
					else {
						ApplyFlashSync(flashes.Select(a => a.GetPendingIndex()).ToArray());
						if (flashes.Any(a => a.FlashCount() == 1)) {
							showResult = () => ViewModelHelper.SafeShowMessage(
								             LocalizedStrings3.LocalizedText083(),
								             LocalizedStrings3.LocalizedText078());
						}
					}
				}

				SyncByFlash = null;
			}

			// The message is shown only after the progress model is disposed; the player is
			// rebuilt whether or not sync succeeded.
			showResult?.Invoke();
			RecreatePlayer();
		}

		private void ResetSyncOffsets()
		{
			foreach (var video in VideoCollection.Items) {
				video.UpdateSyncFrameInfo(null);
			}

			_m_FrameRecorder.ResetOffsets();
		}

		private void ApplyFlashSync(int?[] flashFrames)
		{
			// Uses the reference video's flashes inside the overlap window [start, end). Each
			// candidate scores its distance from the window middle as a fraction of the reference
			// length, plus its frame distance to the nearest flash of every other video. The
			// lowest score gives the sync frame, rounded; with no flash in the window the middle
			// is used.
			GetSyncRange(flashFrames, out var referenceIndex, out var start, out var end);
			var flashes = VideoCollection.Items[referenceIndex].DetectedFlashes;
			var middle = (start + end) / 2;
			var frameCount = VideoCollection.Items[referenceIndex].Reader.FrameCount;
			var bestScore = double.MaxValue;
			int? syncFrame = middle;

			for (var i = 0; i < flashes.FlashCount(); i++) {
				var flash = flashes.DetectedFlashes[i];
				if (flash.Time < start || flash.Time >= end)
					continue;

				var score = Math.Abs(flash.Time - middle) / frameCount;
				for (var j = 0; j < flashFrames.Length; j++) {
					if (j != referenceIndex) {
						var nearest = FindNearestFlash(VideoCollection.Items[j].DetectedFlashes.DetectedFlashes, flash.Time);
						score += Math.Abs(flash.Time - nearest.Time);
					}
				}

				if (score < bestScore) {
					bestScore = score;
					syncFrame = (int)Math.Round(flash.Time);
				}
			}

			// Offset = syncFrame − pending frame. With pending [0, 30], both 300 frames long, the
			// window is 30–300 and the middle 165. A best flash at 120.4 gives sync frame 120 and
			// offsets [120, 90].
			var offsets = flashFrames.Select(a => a.HasValue ? syncFrame - a.Value : default(int?)).ToArray();
			ApplySyncOffsets(offsets);
		}

		private void ApplySyncOffsets(int?[] offsets)
		{
			for (var i = 0; i < offsets.Length; i++) {
				var offset = offsets[i];
				if (offset.HasValue) {
					// An offset outside 0 to FrameCount − 1 of that video is set to null in the
					// array, marking the video as unsynced.
					if (offset.Value < 0 || offset.Value >= VideoCollection.Items[i].Reader.FrameCount)
						offsets[i] = null;
				}

				VideoCollection.Items[i].UpdateSyncFrameInfo(offsets[i]);
			}

			// The recorder array is built in collection order, each entry taken from offsets at
			// that item's SourceIndex.
			_m_FrameRecorder.SetOffsets(VideoCollection.Items.Select(a => offsets[a.SourceIndex]).ToArray());
		}

		private FlashDetector.Flash FindNearestFlash(IReadOnlyList<FlashDetector.Flash> flashes, double time)
		{
			var minDistance = double.MaxValue;
			var nearestIndex = 0;
			for (var i = 0; i < flashes.Count; i++) {
				var distance = Math.Abs(flashes[i].Time - time);
				// Strict less-than keeps the earlier flash on ties.
				if (distance < minDistance) {
					minDistance = distance;
					nearestIndex = i;
				}
			}

			return flashes[nearestIndex];
		}

		private void GetSyncRange(int?[] flashFrames, out int referenceIndex, out int start, out int end)
		{
			// The reference is the first video whose pending frame is 0, else video 0.
			referenceIndex = 0;
			for (var i = 0; i < flashFrames.Length; i++) {
				if (flashFrames[i].HasValue && flashFrames[i].Value == 0) {
					referenceIndex = i;
					break;
				}
			}

			start = 0;
			end = VideoCollection.Items[referenceIndex].Reader.FrameCount;
			// The window is the intersection of all videos placed by their pending frames. Start
			// is the largest pending frame; end is the smallest pending frame plus length, capped
			// at the reference length.
			for (var i = 0; i < flashFrames.Length; i++) {
				if (flashFrames[i].HasValue) {
					start = Math.Max(start, flashFrames[i].Value);
					end = Math.Min(end, flashFrames[i].Value + VideoCollection.Items[i].Reader.FrameCount);
				}
			}
		}

		private void OnSyncByFlashPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// Forwards one property and also raises the busy-state name that OnPropertyChanged
			// cascades from.
			if (e.PropertyName == EncryptedResourceLoader.GetString(382309895)) {
				OnPropertiesChanged(new[] {
					EncryptedResourceLoader.GetString(382309895),
					EncryptedResourceLoader.GetString(382310262)
				});
			}
		}

		private void OnSyncBySoundPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// Same forwarding as OnSyncByFlashPropertyChanged, for the sound progress model.
			if (e.PropertyName == EncryptedResourceLoader.GetString(382309895)) {
				OnPropertiesChanged(new[] {
					EncryptedResourceLoader.GetString(382309895),
					EncryptedResourceLoader.GetString(382310262)
				});
			}
		}

		private async void SynchronizeBySound()
		{
			var message = string.Empty;
			using (SyncBySound = new ProgressViewModel()) {
				var fileNames = VideoCollection.Items.Select(a => a.FileName).ToArray();
				// Results line up with VideoCollection.Items by position.
				var results = await SyncBySound.LoadItemsAsync(fileNames);
				if (results != null) {
					// Offsets are applied even when some are missing; those videos become
					// unsynced.
					ApplySyncOffsets(results.Select(a => a.MaxFrames).ToArray());

					// Only one message is chosen: none synced, some unsynced, or all synced but
					// split into several groups by distinct Index.
					if (!results.Any(a => a.MaxFrames.HasValue)) {
						message = LocalizedStrings3.LocalizedText025();
					}
					else if (results.Any(a => !a.MaxFrames.HasValue)) {
						message = GetUnsyncedVideosMessage(results);
					}
					else if (results.Select(a => a.Index).Distinct().Count() > 1) {
						message = GetSyncGroupsMessage(results);
					}

					// Low-detail mode appends a note, after a separator when another message is
					// already present.
					if (results.Any(a => a.Mode == DetailLevel.Low)) {
						if (!string.IsNullOrEmpty(message))
							message += EncryptedResourceLoader.GetString(382309737);
						message += LocalizedStrings3.LocalizedText085();
					}
				}

				SyncBySound = null;
			}

			if (!string.IsNullOrEmpty(message))
				ViewModelHelper.SafeShowMessage(LocalizedStrings3.LocalizedText084(), message);

			// The player is rebuilt afterwards even when results are null.
			RecreatePlayer();
		}

		private string GetSyncGroupsMessage(TimingOptions[] results)
		{
			// Groups are sorted by Index and get one builder each. Names are appended in
			// collection order, so Index [2,0,2] puts the second name in the first builder and the
			// first and third in the second.
			var groups = results.Select(a => a.Index).Distinct().OrderBy(a => a).ToList();
			var builders = Enumerable.Range(0, groups.Count).Select(a => new StringBuilder()).ToList();
			for (var i = 0; i < results.Length; i++) {
				var builder = builders[groups.IndexOf(results[i].Index)];
				if (builder.Length > 0)
					builder.Append(EncryptedResourceLoader.GetString(382314415));
				builder.Append(VideoCollection.Items[i].VideoPanelScreen.Name);
			}

			return string.Format(LocalizedStrings3.LocalizedText060(),
				string.Join(EncryptedResourceLoader.GetString(382317240), builders.Select(a => a.ToString())));
		}

		private string GetUnsyncedVideosMessage(TimingOptions[] results)
		{
			var names = new List<string>();
			// Lists the screen names of videos that received no offset, in collection order.
			for (var i = 0; i < results.Length; i++) {
				if (!results[i].MaxFrames.HasValue)
					names.Add(VideoCollection.Items[i].VideoPanelScreen.Name);
			}

			return string.Format(LocalizedStrings3.LocalizedText067(),
				string.Join(EncryptedResourceLoader.GetString(382314415), names));
		}

		private bool CanSyncBySound()
		{
			// Needs two or more items, all with sound, none still pre-reading or converting, and
			// no sync running.
			if (!IsSynchronizing && VideoCollection.HasMultipleItems) {
				if (VideoCollection.Items.All(a => a.HasSound))
					return !VideoCollection.Items.Any(a => a.IsPreReading || a.IsConverting);
			}

			return false;
		}

		#endregion

		#region EditBackgroundCommand

		public EvaluationViewModel Background
		{
			get => _m_Background;
			private set
			{
				// BackgroundEvaluation follows Background.Evaluation only when Background actually
				// changes; a null Background clears it.
				if (SetPropertyValue(value, ref _m_Background, EncryptedResourceLoader.GetString(382309951)))
					BackgroundEvaluation = Background?.Evaluation;
			}
		}

		public ICommand EditBackgroundCommand => ms_EditBackgroundCommand;

		private void OnBackgroundReset(object sender, EventArgs args)
		{
			// A background reset changes the calibration data, so the player and screens are
			// rebuilt.
			RecreatePlayer();
		}

		private void OnBackgroundPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			var propertyName = e.PropertyName;
			// One property re-syncs the mirrored evaluation; the other re-raises the name that
			// also follows editor activation.
			if (propertyName == EncryptedResourceLoader.GetString(382309676)) {
				BackgroundEvaluation = Background.Evaluation;
			}
			else if (propertyName == EncryptedResourceLoader.GetString(382307191)) {
				OnPropertyChanged(EncryptedResourceLoader.GetString(382310285));
			}
		}

		#endregion

		#region EditSyncFrameCommand

		public global::VideoSyncViewModel SyncFrame
		{
			get => _m_SyncFrame;
			private set => SetPropertyValue(value, ref _m_SyncFrame, EncryptedResourceLoader.GetString(382309966));
		}

		public ICommand EditSyncFrameCommand => _m_EditSyncFrameCommand;

		private void OnSyncFrameChanged(object sender, EventArgs e)
		{
			// While the editor is active the rebuild is deferred and only the pending flag is set.
			if (SyncFrame.IsActive) {
				_m_IsPlayerReloadPending = true;
				return;
			}

			RecreatePlayer();
		}

		private void OnSyncFramePropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			var propertyName = e.PropertyName;
			if (propertyName == EncryptedResourceLoader.GetString(382307191)) {
				// When the editor becomes active, an earlier pending flag is dropped; when it
				// closes with a pending change, the player is rebuilt.
				if (SyncFrame.IsActive)
					_m_IsPlayerReloadPending = false;
				else if (_m_IsPlayerReloadPending)
					RecreatePlayer();

				OnPropertyChanged(EncryptedResourceLoader.GetString(382310285));
			}
			else if (propertyName == EncryptedResourceLoader.GetString(382309982)) {
				RaiseRibbonOpenProperties();
			}
		}

		#endregion

		#region CameraParameters

		public CameraCalibrationViewModel CameraParameters { get; } = new CameraCalibrationViewModel();

		private void OnCameraParametersChanged(object sender, EventArgs args)
		{
			RecreatePlayer();
		}

		#endregion

		#region IsSingleCameraView

		public bool IsSingleCameraView
		{
			get
			{
				// True while either editor is active.
				if (Background?.IsActive == true)
					return true;

				if (SyncFrame?.IsActive == true)
					return true;

				return false;
			}
		}

		#endregion

		#region OnPropertyChanged

		/// <inheritdoc />
		protected override void OnPropertyChanged([CallerMemberName] string propertyName = null)
		{
			// Two names each raise the busy-state name, refresh the ribbon properties and re-query
			// their command. The busy-state name only calls UpdateIntervalEnabled, which ends the
			// recursion.
			base.OnPropertyChanged(propertyName);

			if (propertyName == EncryptedResourceLoader.GetString(382310102)) {
				OnPropertyChanged(EncryptedResourceLoader.GetString(382310262));
				RaiseRibbonOpenProperties();
				_m_EvaluateCombinedBackgroundCommand.InvalidateCanExecute();
			}
			else if (propertyName == EncryptedResourceLoader.GetString(382309895)) {
				OnPropertyChanged(EncryptedResourceLoader.GetString(382310262));
				RaiseRibbonOpenProperties();
				_m_SyncByFlashCommand.InvalidateCanExecute();
			}
			else if (propertyName == EncryptedResourceLoader.GetString(382310262)) {
				UpdateIntervalEnabled();
			}
		}

		private void EditBackground()
		{
			// Background exists only while the module is active, so this command is meant to run
			// then.
			Background.IsActive = true;
		}

		private void EditSyncFrame()
		{
			// Like EditBackground, this needs SyncFrame, which exists only between activation and
			// deactivation.
			SyncFrame.IsActive = true;
		}

		#endregion
	}
}
