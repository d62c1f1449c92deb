using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using cytaRia;
using cymeRo.ViewModel;
using zensaNix;
using zensaNix.VideoPanel;
using TaskDialogInterop;
using static cytaRia.ServiceLocator;
using IOPath = System.IO.Path;

namespace b
{
	/// <summary>
	/// Implements the view model of the video editor module
	/// </summary>
	internal sealed class VideoSyncViewModel : ModuleViewModelBase
	{
		public static readonly String dje_zFJJHELHFGPE88WHSTBC6N9BHEN2GD7XJ8Z_ejd = br.cae(-1046653151);
		public static readonly String dje_z6S73QAPFCN382YVJTY4JAAPB8SX5ZYEQW3_ejd = br.cae(-1046653129);
		public static readonly String dje_zZEM8Y4LF47YTFHVVVFRGBEX3H8EQ_ejd = br.cae(-1046653180);
		public static readonly String dje_zACUDUCT5WA8KHKBJ2XF4P9FYJQGQVGGW92SLJJGB_ejd = br.cae(-1046653156);
		public static readonly String dje_zNTWHY9CVTCXGWX2VGWSPPY2J4Q3Q_ejd = br.cae(-1046653058);

		/// <summary>
		/// The reader combining all loaded video sources
		/// </summary>
		private ig videoReader;

		/// <summary>
		/// Subscription to application closing requests
		/// </summary>
		private EventBus.Subscription<js> closingSubscription;

		private Boolean isBuilderTabSelected;
		private readonly ICommand addVideoCommand;
		private readonly ICommand clearAllCommand;
		private readonly ICommand editBackgroundCommand;
		private readonly ICommand editSyncFrameCommand;
		private readonly DelegateCommand evaluateCombinedBackgroundCommand;

		/// <summary>
		/// Indicates whether conflicting videos are currently being removed from the collection
		/// </summary>
		private Boolean isRemovingConflictingVideos;

		/// <summary>
		/// Indicates whether a player with open videos exists
		/// </summary>
		private Boolean hasOpenVideos;

		/// <summary>
		/// The selectable frame range of the current player
		/// </summary>
		private aiy timeRange;

		private va backgroundEvaluation;
		private aee background;
		private uc syncFrame;

		/// <summary>
		/// Indicates whether the player has to be rebuilt once the sync frame editor is closed
		/// </summary>
		private Boolean isPlayerUpdatePending;

		public VideoSyncViewModel()
		{
			Save = new to(VideoCollection);
			addVideoCommand = new DelegateCommand(AddVideo, null);
			clearAllCommand = new DelegateCommand(ClearAll, null);
			editBackgroundCommand = new DelegateCommand(EditBackground, null);
			editSyncFrameCommand = new DelegateCommand(EditSyncFrame, null);
			evaluateCombinedBackgroundCommand = new DelegateCommand(EvaluateCombinedBackground, CanEvaluateCombinedBackground);
			VideoCollection.ftt(OnVideoCollectionChanged);
			VideoCollection.PropertyChanged += OnVideoCollectionPropertyChanged;
			Save.PropertyChanged += OnSavePropertyChanged;
			Save.fyx(OnSaveCompleted);
			CameraParameters.ikf(OnCameraParametersChanged);
		}

		/// <summary>
		/// Gets the resource names of the ribbon tabs shown for the current state
		/// </summary>
		public override IEnumerable<String> ResourceNamesForRibbonTabs
		{
			get
			{
				// While background evaluation or saving runs, only the matching tab is shown and
				// the tabs are modal.
				if (IsEvaluatingBackground)
				{
					yield return dje_zACUDUCT5WA8KHKBJ2XF4P9FYJQGQVGGW92SLJJGB_ejd;
					yield break;
				}
				if (Save.IsSaving)
				{
					yield return dje_z6S73QAPFCN382YVJTY4JAAPB8SX5ZYEQW3_ejd;
					yield break;
				}
				yield return dje_zFJJHELHFGPE88WHSTBC6N9BHEN2GD7XJ8Z_ejd;
				yield return dje_zZEM8Y4LF47YTFHVVVFRGBEX3H8EQ_ejd;
				yield return dje_zNTWHY9CVTCXGWX2VGWSPPY2J4Q3Q_ejd;
			}
		}

		/// <summary>
		/// Gets a value indicating whether the ribbon tabs block other modules
		/// </summary>
		public override Boolean AreRibbonTabsModal => IsEvaluatingBackground || Save.IsSaving;

		/// <summary>
		/// Gets or sets a value indicating whether the builder tab is selected
		/// </summary>
		public Boolean IsBuilderTabSelected
		{
			get
			{
				return isBuilderTabSelected;
			}
			set
			{
				base.SetPropertyValue<Boolean>(value, ref isBuilderTabSelected, br.cae(-1046653097));
			}
		}

		/// <summary>
		/// Gets the window title, marked while videos are open
		/// </summary>
		public override String WindowTitle
		{
			get
			{
				String title = base.WindowTitle + br.cae(-1046653784);
				if (HasOpenVideos())
					title += br.cae(-1046653823);
				return title;
			}
		}

		/// <summary>
		/// Called when the editor module becomes active
		/// </summary>
		protected override void OnActivating()
		{
			base.OnActivating();
			IsBuilderTabSelected = true;
			videoReader = new ig();
			Save.VideoReader = videoReader;
			Background = new aee(videoReader);
			Background.ima(OnBackgroundChanged);
			Background.PropertyChanged += OnBackgroundPropertyChanged;
			SyncFrame = new uc(videoReader);
			SyncFrame.gcn((sender, e) =>
			{
				// Postpone rebuilding the player while the sync frame editor is open
				if (SyncFrame.IsActive)
				{
					isPlayerUpdatePending = true;
					return;
				}
				UpdatePlayer();
			});
			SyncFrame.PropertyChanged += (sender, e) =>
			{
				if (e.PropertyName == br.cae(-1046652621))
				{
					// Reopening the editor drops the pending rebuild; closing it runs the rebuild
					// once.
					if (SyncFrame.IsActive)
						isPlayerUpdatePending = false;
					else if (isPlayerUpdatePending)
						UpdatePlayer();
					OnPropertyChanged(br.cae(-1046653814));
				}
			};
			OnPropertyChanged(br.cae(-1046653814));

			// Ask for confirmation when the application is about to close
			EventBus eventBus = GetService<EventBus>();
			closingSubscription = eventBus?.Subscribe<js>(message =>
			{
				if (!message.Cancel)
				{
					Boolean confirmed = ConfirmDiscard(me.ejp(), br.cae(-1046653706), true);
					// A close request that is already cancelled is left alone; otherwise it is
					// cancelled when the user declines.
					message.Cancel = !confirmed;
				}
			});
		}

		/// <summary>
		/// Called when the editor tries to close itself
		/// </summary>
		protected override void OnDeactivating(CancelEventArgs c)
		{
			ScreenManager.jcs();
			if (!ConfirmDiscard(me.ejr(), br.cae(-1046653715), false))
			{
				c.Cancel = true;
				return;
			}

			// Unsubscribe from application closing requests
			if (closingSubscription != null)
			{
				GetService<EventBus>()?.Unsubscribe<js>(closingSubscription);
			}

			// Release unmanaged resources
			IDisposable[] tn = { Background, SyncFrame, Playback.Player, videoReader };
			Background = null;
			SyncFrame = null;
			// The player is detached from playback and export before it is disposed, so neither
			// keeps using a released player.
			Save.Player = Playback.Player = null;
			UpdateTimeRange();
			Save.VideoReader = null;
			Save.ChannelFactory = null;
			ahr.jbw(tn);
			VideoCollection.ftv();
			RaiseRibbonTabsChanged();
			SetHasOpenVideos(false);
			base.OnDeactivating(c);
		}

		/// <summary>
		/// Called when the editor module is suspended
		/// </summary>
		protected override void OnSuspending()
		{
			ScreenManager.jcs();
			base.OnSuspending();
		}

		/// <summary>
		/// Notifies that the set of ribbon tabs has changed
		/// </summary>
		private void RaiseRibbonTabsChanged()
		{
			base.OnPropertiesChanged(new String[] { br.cae(-1046653760), br.cae(-1046653917) });
		}

		/// <summary>
		/// Manages all video display panel screens
		/// </summary>
		public ahx ScreenManager { get; } = new ahx();

		/// <summary>
		/// Moves the video of a dragged screen to the position of the target screen, or removes it if there is no target
		/// </summary>
		public void kht(VideoPanelScreen source, VideoPanelScreen target)
		{
			jm video = source?.Tag as jm;
			if (video == null)
				throw new ArgumentOutOfRangeException(br.cae(-1046653894));

			jm targetVideo = target?.Tag as jm;
			if (targetVideo == null)
			{
				RemoveVideo(video);
				return;
			}

			Int32 index = VideoCollection.fua(targetVideo);
			if (index >= 0)
			{
				VideoCollection.fty(index, video);
				if (video.SourceIndex >= 0)
				{
					// Reorder the reader sources according to the new collection order
					var loaded = VideoCollection.Items.Where(item => item.SourceIndex >= 0).ToList();
					videoReader.dgf(loaded.Select(item => item.SourceIndex).ToArray());
					// Reader sources were reordered to match the collection, so each loaded
					// video's source index becomes its position among the loaded videos; a video
					// at position 2 of the loaded list gets index 2.
					loaded.ForEach(item => item.SourceIndex = loaded.IndexOf(item));
					RefreshVideos();
				}
			}
		}

		/// <summary>
		/// Redraws the whole screen layout for the current video collection
		/// </summary>
		private void UpdateScreens()
		{
			ScreenManager.Screens = VideoCollection.Items.Select(item => item.VideoPanelScreen).Where(screen => screen != null).ToArray();
		}

		/// <summary>
		/// Gets the list of (open) videos displayed in this application module
		/// </summary>
		public su VideoCollection { get; } = new su();

		/// <summary>
		/// Gets the command for opening more videos
		/// </summary>
		public ICommand AddVideoCommand => addVideoCommand;

		/// <summary>
		/// Gets the command for removing all videos from the list
		/// </summary>
		public ICommand ClearAllCommand => clearAllCommand;

		/// <summary>
		/// Opens a video
		/// </summary>
		private async void AddVideo()
		{
			// Let the user select a video to open
			var video = new jm();
			// A null file name means the user cancelled the selection.
			video.FileName = OpenVideoWorkflow.SelectFileName(out bool convert);
			if (video.FileName == null)
				return;

			// Add the new video to the collection
			video.dor(new VideoPanelScreen { Name = IOPath.GetFileNameWithoutExtension(video.FileName) }, null, null);
			VideoCollection.ftw(video);

			// Convert the video first if required
			if (convert)
			{
				// The video is in the collection before conversion so its progress is shown, and
				// it is removed again if conversion fails.
				if (!await ConvertVideoAsync(video))
				{
					RemoveVideo(video);
					return;
				}
			}

			// Load the video and its cameras
			Boolean loaded = false;
			video.Reader = OpenVideoWorkflow.OpenVideo(video.FileName);
			if (video.Reader != null)
				loaded = await LoadVideoAsync(video);

			if (loaded)
				RefreshVideos();
			else
				RemoveVideo(video);
		}

		/// <summary>
		/// Converts a video file before it is opened
		/// </summary>
		/// <returns>Returns <c>true</c> in case of success</returns>
		private async Task<Boolean> ConvertVideoAsync(jm video)
		{
			Boolean converted = false;

			// Start a background task for converting the input video
			OpenVideoWorkflow.VideoConversionItem conversion = OpenVideoWorkflow.BeginConvertVideo(video.FileName, true);
			if (conversion != null)
			{
				video.ConversionTask = new TaskViewModel(conversion);

				// Wait until the video file is generated
				converted = await conversion.WaitUntilConverted();
				video.ConversionTask = null;
			}

			if (converted)
				video.FileName = conversion.DestinationFileName;
			return converted;
		}

		/// <summary>
		/// Adds the first camera of a video to the reader and opens the remaining cameras
		/// </summary>
		/// <returns>Returns <c>true</c> in case of success</returns>
		private async Task<Boolean> LoadVideoAsync(jm video)
		{
			Int32 cameraCount = mg.emr(video.Reader.__n686be3afcb22c24daf152048());
			if (cameraCount == 0)
			{
				ViewModelHelper.SafeShowError(me.elc(), br.cae(-1046652937));
				return false;
			}

			// Read the frame timestamps of all cameras unless the video has been converted
			TimeSpan?[,] timestamps = null;
			// Converted videos skip pre-reading, so their camera timestamps stay null.
			if (!video.IsVideoConverted)
			{
				video.IsPreReading = true;
				timestamps = await Task.Run(() => mg.emt(video.Reader, null));
				video.IsPreReading = false;
			}

			TimeSpan?[] cameraTimestamps = GetCameraTimestamps(timestamps, 0);
			video.SourceIndex = videoReader.dgd(video.Reader, 0, cameraTimestamps);
			if (video.SourceIndex >= 0)
			{
				if (VideoCollection.HasSelection && !video.IsSelected)
					video.IsSelected = true;
				video.CameraIndex = 0;

				// Insert the remaining cameras behind the first one
				Int32 index = VideoCollection.fua(video);
				Int32 camera = 1;
				// Camera 0 is already added, so the remaining cameras are opened from 1 and
				// inserted directly after it in order; a camera that fails to open is skipped
				// without leaving a gap.
				while (camera < cameraCount)
				{
					jm cameraVideo = OpenCamera(video.FileName, camera++, timestamps);
					if (cameraVideo != null)
						VideoCollection.ftx(++index, cameraVideo);
				}
				return true;
			}

			ViewModelHelper.SafeShowError(me.elc(), me.ejm());
			return false;
		}

		/// <summary>
		/// Opens a single camera of a recording and adds it to the reader
		/// </summary>
		/// <param name="caption">The file name of the recording</param>
		/// <param name="dc">The zero based index of the camera</param>
		/// <param name="tm">The frame timestamps of all cameras</param>
		private jm OpenCamera(String caption, Int32 dc, System.Nullable<TimeSpan>[,] tm)
		{
			var rr = new jm { FileName = caption };
			rr.Reader = OpenVideoWorkflow.OpenVideo(rr.FileName);
			if (rr.Reader != null)
			{
				System.Nullable<TimeSpan>[] kk = GetCameraTimestamps(tm, dc);
				Int32 t9 = videoReader.dgd(rr.Reader, dc, kk);
				if (t9 >= 0)
				{
					rr.CameraIndex = dc;
					rr.SourceIndex = t9;
					return rr;
				}
				// The reader of a camera that could not be added is disposed here, because the
				// caller receives null and never sees it.
				rr.Dispose();
			}
			return null;
		}

		/// <summary>
		/// Gets the frame timestamps of a single camera
		/// </summary>
		private System.Nullable<TimeSpan>[] GetCameraTimestamps(System.Nullable<TimeSpan>[,] timestamps, Int32 cameraSource)
		{
			if (timestamps != null)
			{
				// The first dimension of the timestamp table is the frame and the second is the
				// camera; this returns one column, or null when no timestamps were read.
				return Enumerable.Range(0, timestamps.GetLength(0)).Select(frame => timestamps[frame, cameraSource]).ToArray();
			}
			return null;
		}

		/// <summary>
		/// Unloads a single video
		/// </summary>
		private void RemoveVideo(jm video)
		{
			Playback.Pause();
			VideoCollection.ftz(video);
			// A pending conversion of the removed video is handled here as well, so a video
			// removed during conversion leaves nothing running.
			video.ConversionTask?.Task?.__na8eeaf2f025824166b459e3c();

			// Release unmanaged video decoding resources
			if (video.SourceIndex >= 0)
			{
				videoReader.dge(video.SourceIndex);
				foreach (var item in VideoCollection.Items)
				{
					// Source indices stay dense after a removal: removing source 1 out of 0, 1, 2
					// turns the former 2 into 1, matching the shifted reader sources.
					if (item.SourceIndex > video.SourceIndex)
						item.SourceIndex--;
				}

				RefreshVideos();
			}
		}

		/// <summary>
		/// Removes all videos after confirmation
		/// </summary>
		private void ClearAll()
		{
			if (VideoCollection.Items.Count > 0 && ConfirmDiscard(me.ejq(), br.cae(-1046653937), false))
			{
				UnloadAllVideos();
			}
		}

		/// <summary>
		/// Unloads all videos at once
		/// </summary>
		private void UnloadAllVideos()
		{
			Playback.Pause();

			var rw = VideoCollection.Items.ToArray();
			// The collection is copied and cleared first, so the pending conversions are still
			// reached after the items are gone.
			VideoCollection.ftv();
			foreach (var tn in rw)
			{
				tn.ConversionTask?.Task?.__na8eeaf2f025824166b459e3c();
			}

			// Release unmanaged video decoding resources
			while (videoReader.dgg() > 0)
			{
				videoReader.dge(0);
			}

			RefreshVideos();
		}

		/// <summary>
		/// Unloads videos whose channels conflict with videos earlier in the collection
		/// </summary>
		private void RemoveConflictingVideos()
		{
			// The guard stops re-entry while removals run, because each removal refreshes the
			// videos and schedules this check again.
			if (isRemovingConflictingVideos)
				return;

			isRemovingConflictingVideos = true;
			// Walks backwards and stops before index 0, so the first video is never removed, and
			// removing an item does not shift the positions still to be visited.
			for (Int32 ij = VideoCollection.Items.Count - 1; ij > 0; ij--)
			{
				jm video = VideoCollection.Items[ij];
				// A video conflicts when its depth or color channel differs from that of any video
				// earlier in the collection, so the earlier video is the one kept.
				if (VideoCollection.Items.Take(ij).Any(other => !AreChannelsCompatible(video.DepthChannel, other.DepthChannel)
					|| !AreChannelsCompatible(video.ColorChannel, other.ColorChannel)))
				{
					RemoveVideo(video);
					// Only the first camera of a recording reports the conflict, so a multi-camera
					// recording shows a single error.
					if (video.CameraIndex == 0)
						ViewModelHelper.SafeShowError(me.elc(), me.ejo());
				}
			}
			isRemovingConflictingVideos = false;
		}

		/// <summary>
		/// Determines whether two channels are compatible
		/// </summary>
		private static Boolean AreChannelsCompatible(zh first, zh second)
		{
			// A missing channel never conflicts; only two present channels are compared, and they
			// must agree in both compared values.
			if (first == null || second == null)
				return true;
			if (first.hhe() != second.hhe())
				return false;
			return first.hhf() == second.hhf();
		}

		/// <summary>
		/// Rebuilds the player and then checks the collection for conflicting videos
		/// </summary>
		private void RefreshVideos()
		{
			UpdatePlayer();
			// The check is queued on the main thread instead of being run directly, so it runs
			// after the current collection change has finished.
			ViewModelHelper.BeginInvokeOnMainThread(RemoveConflictingVideos);
		}

		/// <summary>
		/// Called when the video collection has changed
		/// </summary>
		private void OnVideoCollectionChanged(Object sender, EventArgs e)
		{
			UpdateScreens();
		}

		/// <summary>
		/// Called when the video collection raises change notifications
		/// </summary>
		private void OnVideoCollectionPropertyChanged(Object ty, PropertyChangedEventArgs wz)
		{
			switch (wz.PropertyName)
			{
				case nameof(VideoCollection.Selection):
					if (VideoCollection.Selection != null)
						ScreenManager.jcs();

					if (Background != null)
						Background.Video = VideoCollection.Selection;
					if (SyncFrame != null)
						SyncFrame.Video = VideoCollection.Selection;
					CameraParameters.Video = VideoCollection.Selection;
					break;
			}
		}

		/// <summary>
		/// Controls the playback of the loaded videos
		/// </summary>
		public PlaybackController Playback { get; } = new PlaybackController();

		/// <summary>
		/// Creates a new player for all loaded video sources
		/// </summary>
		private void UpdatePlayer()
		{
			var dc = VideoCollection.Items.Where(c2 => c2.SourceIndex >= 0).ToList();
			abu player = Playback.Player;
			// The playback state is saved only when the old player has a valid frame, so the new
			// player resumes at the same position.
			Object cb = player != null && player.FrameIndex >= 0 ? Playback.SavePlaybackState() : null;

			// Release the previous player
			var tm = Playback.Player;
			Playback.Player = null;
			ahr.jbx(tm);
			// Screens of the old player are detached and disposed before the new player creates
			// fresh screens for its channels.
			foreach (var t9 in dc)
			{
				var t5 = t9.VideoPanelScreen;
				t9.dor(null, null, null);
				DisposableHelper.SafeDispose(t5);
			}

			// Create a new video player for all video sources
			if (videoReader.dgg() > 0 && videoReader.FrameCount > 0)
			{
				var tn = CreateChannelFactory();
				Playback.Player = OpenVideoWorkflow.CreatePlayer(videoReader, tn, true);

				// Assign the player channels to their video sources
				foreach (var n6 in Playback.Player.hrw().OfType<akm>().GroupBy(channel => channel.__nb0f16f1abc88d343eb265c1b()).ToList())
				{
					// Channels are grouped by source index, and each group must match exactly one
					// loaded video, or Single throws.
					var t6 = dc.Single(b3 => b3.SourceIndex == n6.Key);
					AttachChannels(t6, n6.ToList());
				}

				UpdateScreens();
				if (cb != null)
					Playback.Player.hsu(cb);
				// The channel factory is handed to the export only after a player exists;
				// otherwise the export keeps its previous factory.
				Save.ChannelFactory = tn;
			}

			Save.Player = Playback.Player;
			UpdateTimeRange();
			evaluateCombinedBackgroundCommand.InvalidateCanExecute();
			SetHasOpenVideos(Playback.Player != null);
		}

		/// <summary>
		/// Creates the channel factory including background replacements and camera parameters
		/// </summary>
		private yv CreateChannelFactory()
		{
			ln tn = new ln();

			// Depth settings
			Int32 t9 = mg.emq(videoReader.__n686be3afcb22c24daf152048(), ev.Depth);
			// A negative result means the combined reader has no depth channel, and no depth
			// replacements are registered.
			if (t9 >= 0)
			{
				foreach (var dc in VideoCollection.Items)
				{
					tn.efs(t9, dc.SourceIndex, dc.DepthBackgroundDataReplacement);
				}
			}

			// Color settings
			Int32 cb = mg.emq(videoReader.__n686be3afcb22c24daf152048(), ev.Color);
			if (cb >= 0)
			{
				foreach (var dc in VideoCollection.Items)
				{
					tn.efs(cb, dc.SourceIndex, dc.ColorBackgroundDataReplacement);
					tn.eft(cb, dc.SourceIndex, dc.CameraParameters);
				}
			}
			return tn;
		}

		/// <summary>
		/// Attaches player channels to a video source and creates its screen
		/// </summary>
		/// <param name="tm">The video source</param>
		/// <param name="rr">The player channels of this video source</param>
		private void AttachChannels(jm tm, IReadOnlyList<akm> rr)
		{
			tm.doo(rr);
			Background.imd(tm);

			// Create a screen for displaying the video panel channels
			String dc = IOPath.GetFileNameWithoutExtension(tm.FileName);
			if (tm.CameraIndex >= 0)
			{
				if (mg.emr(tm.Reader.__n686be3afcb22c24daf152048()) > 1)
					dc += String.Format(" ({0})", tm.CameraIndex + 1);
			}
			VideoPanelScreen t9 = OpenVideoWorkflow.CreateVideoScreen(rr, dc);
			// The primary channel name is passed on only when one of the channels reports the
			// condition checked by hhd; otherwise null is passed.
			String cb = rr.OfType<zh>().Any(c2 => c2.hhd()) ? t9.PrimaryChannel.Name : null;
			tm.dor(t9, cb, Playback);
		}

		/// <summary>
		/// Gets a value indicating whether the video editor is currently busy
		/// </summary>
		public Boolean IsProcessingVideos => IsEvaluatingBackground || Save.IsSaving;

		/// <summary>
		/// Gets a value indicating whether a player with open videos exists
		/// </summary>
		private Boolean HasOpenVideos()
		{
			return hasOpenVideos;
		}

		/// <summary>
		/// Sets the value indicating whether a player with open videos exists
		/// </summary>
		private void SetHasOpenVideos(Boolean hh)
		{
			if (hh != hasOpenVideos)
			{
				hasOpenVideos = hh;
				OnPropertyChanged(br.cae(-1046653840));
			}
		}

		/// <summary>
		/// Gets video interval selection view model
		/// </summary>
		public VideoTrimmingViewModel Interval { get; } = new VideoTrimmingViewModel();

		/// <summary>
		/// Gets time track selection view model
		/// </summary>
		public TimeTrackSelectionViewModel TimeTrackSelection { get; } = new TimeTrackSelectionViewModel();

		/// <summary>
		/// Gets video export view model
		/// </summary>
		public to Save { get; }

		/// <summary>
		/// Called when the video export view model raises change notifications
		/// </summary>
		private void OnSavePropertyChanged(Object ty, PropertyChangedEventArgs wz)
		{
			if (wz.PropertyName == br.cae(-1046653886))
			{
				RaiseRibbonTabsChanged();
				OnPropertyChanged(br.cae(-1046653869));
			}
		}

		/// <summary>
		/// Called when the video export has been completed
		/// </summary>
		private void OnSaveCompleted(Object ty, EventArgs wz)
		{
			SetHasOpenVideos(false);
		}

		/// <summary>
		/// Asks the user to confirm discarding the open videos
		/// </summary>
		private Boolean ConfirmDiscard(String caption, String vb, Boolean dc)
		{
			// Without open videos, or without a dialog service, discarding goes ahead without
			// asking.
			if (!HasOpenVideos())
				return true;

			tt kk = GetService<tt>();
			if (kk == null)
				return true;
			var rr = new TaskDialogOptions
			{
				Owner = GetRequiredService<gp>().__n90efd397b7514ac49c2de6c1(),
				Title = br.cae(-1046653526),
				Content = caption,
				CustomButtons = new[] { br.cae(-1046653568), vb }
			};
			if (dc)
				rr.MainIcon = VistaTaskDialogIcon.Warning;
			// Custom button 1 is the discard choice shown as vb, so only that result counts as
			// confirmation; any other result, including closing the dialog, declines.
			return kk.__n1a4afdb758eb854dac4c858c(rr).CustomButtonResult == 1;
		}

		/// <summary>
		/// Updates the selectable frame range for the current player
		/// </summary>
		private void UpdateTimeRange()
		{
			if (Playback.Player?.FrameCount > 0)
			{
				aiy range = new aiy(Playback.Player.FrameCount, false);

				// Keep the previous selection
				if (timeRange?.jhk() == false)
				{
					range.jhi(timeRange.Interval.dfl());
					range.jhj(timeRange.Interval.dfm());
				}
				timeRange = range;
				timeRange.jhf(OnTimeRangeChanged);
				OnTimeRangeChanged(timeRange, EventArgs.Empty);
				Interval.SetModel(range, Playback.Player);
				Interval.IsEnabled = true;
				TimeTrackSelection.SetModel(range);
				TimeTrackSelection.IsVisible = true;
				return;
			}

			timeRange = null;
			Interval.IsEnabled = false;
			Interval.SetModel(null, null);
			TimeTrackSelection.IsVisible = false;
			TimeTrackSelection.SetModel(null);
		}

		/// <summary>
		/// Passes the selected frame range on to the video export
		/// </summary>
		private void OnTimeRangeChanged(Object sender, EventArgs e)
		{
			Save.Interval = timeRange?.Interval;
		}

		/// <summary>
		/// Gets the combined background evaluation view model
		/// </summary>
		public va BackgroundEvaluation
		{
			get
			{
				return backgroundEvaluation;
			}
			private set
			{
				if (backgroundEvaluation != null)
				{
					backgroundEvaluation.PropertyChanged -= OnBackgroundEvaluationPropertyChanged;
				}
				base.SetPropertyValue<va>(value, ref backgroundEvaluation, new String[]
				{
					"BackgroundEvaluation",
					"IsEvaluatingBackground"
				});
				if (backgroundEvaluation != null)
				{
					backgroundEvaluation.PropertyChanged += OnBackgroundEvaluationPropertyChanged;
				}
			}
		}

		/// <summary>
		/// Gets a value indicating whether a combined background is currently evaluated
		/// </summary>
		public Boolean IsEvaluatingBackground
		{
			get
			{
				return BackgroundEvaluation != null && BackgroundEvaluation.IsEvaluating;
			}
		}

		/// <summary>
		/// Gets the command for evaluating a combined background representation
		/// </summary>
		public ICommand EvaluateCombinedBackgroundCommand
		{
			get
			{
				return evaluateCombinedBackgroundCommand;
			}
		}

		/// <summary>
		/// Determines whether a combined background representation can be evaluated
		/// </summary>
		private Boolean CanEvaluateCombinedBackground()
		{
			if (IsEvaluatingBackground || timeRange == null)
				return false;
			// A single video needs no sync frame; two or more need one on every video.
			if (VideoCollection.Items.Count == 1)
				return true;
			return VideoCollection.HasMultipleItems && VideoCollection.Items.All(item => item.HasSyncFrame);
		}

		/// <summary>
		/// Called when the user wants to evaluate the combined background representation
		/// </summary>
		private async void EvaluateCombinedBackground()
		{
			// Collect the depth and color channels of all videos
			var channels = new List<akm>();
			foreach (var tn in VideoCollection.Items)
			{
				if (tn.HasDepthChannel)
					channels.Add(tn.DepthChannel);
				if (tn.HasColorChannel)
					channels.Add(tn.ColorChannel);
			}

			IReadOnlyList<rg> backgrounds;
			var evaluation = new va();
			BackgroundEvaluation = evaluation;
			// The evaluation is cleared before it is disposed, so bindings never see a disposed
			// evaluation.
			using (evaluation)
			{
				backgrounds = await BackgroundEvaluation.ghv(Playback.Player, channels, timeRange.Interval);
				BackgroundEvaluation = null;
			}

			// Apply the evaluated backgrounds to the videos
			if (backgrounds != null)
			{
				// The backgrounds are paired with channels in the order they were collected; each
				// background goes to the video that owns the channel as depth or color.
				foreach (var (channel, backgroundData) in channels.Zip(backgrounds, (channel, backgroundData) => (channel, backgroundData)))
				{
					jm video = VideoCollection.Items.SingleOrDefault(item => ReferenceEquals(item.DepthChannel, channel));
					if (video != null)
						video.DepthBackgroundDataReplacement = backgroundData;
					video = VideoCollection.Items.SingleOrDefault(item => ReferenceEquals(item.ColorChannel, channel));
					if (video != null)
						video.ColorBackgroundDataReplacement = backgroundData;
				}
				UpdatePlayer();
			}
		}

		/// <summary>
		/// Called when the background evaluation view model raises change notifications
		/// </summary>
		private void OnBackgroundEvaluationPropertyChanged(Object ty, PropertyChangedEventArgs wz)
		{
			if (wz.PropertyName == br.cae(-1046652446))
				OnPropertyChanged(nameof(IsEvaluatingBackground));
		}

		/// <summary>
		/// Gets a value indicating whether the background or sync frame editor is active
		/// </summary>
		public Boolean IsSingleCameraView
		{
			get
			{
				if (!(Background?.IsActive ?? false))
					return SyncFrame?.IsActive ?? false;
				return true;
			}
		}

		/// <summary>
		/// Synchronizes dependent properties and commands
		/// </summary>
		protected override void OnPropertyChanged([CallerMemberName] String propertyName = null)
		{
			base.OnPropertyChanged(propertyName);

			if (propertyName == nameof(IsEvaluatingBackground))
			{
				OnPropertyChanged(br.cae(-1046653869));
				RaiseRibbonTabsChanged();
				evaluateCombinedBackgroundCommand.InvalidateCanExecute();
			}
		}

		/// <summary>
		/// Activates the background editor
		/// </summary>
		private void EditBackground()
		{
			Background.IsActive = true;
		}

		/// <summary>
		/// Gets the background editor view model
		/// </summary>
		public aee Background
		{
			get
			{
				return background;
			}
			private set
			{
				// The evaluation is re-read only when the background model actually changes.
				if (base.SetPropertyValue<aee>(value, ref background, "Background"))
				{
					BackgroundEvaluation = Background?.Evaluation;
				}
			}
		}

		/// <summary>
		/// Gets the command for editing the combined background image
		/// </summary>
		public ICommand EditBackgroundCommand
		{
			get
			{
				return editBackgroundCommand;
			}
		}

		/// <summary>
		/// Called when the background has been changed
		/// </summary>
		private void OnBackgroundChanged(Object ty, EventArgs wz)
		{
			UpdatePlayer();
		}

		/// <summary>
		/// Called whenever the background editor model raises change notifications
		/// </summary>
		private void OnBackgroundPropertyChanged(Object ty, PropertyChangedEventArgs wz)
		{
			String propertyName = wz.PropertyName;
			if (propertyName == br.cae(-1046652956))
			{
				BackgroundEvaluation = Background.Evaluation;
				return;
			}
			if (propertyName == br.cae(-1046652621))
				OnPropertyChanged(br.cae(-1046653814));
		}

		/// <summary>
		/// Activates the sync frame editor
		/// </summary>
		private void EditSyncFrame()
		{
			SyncFrame.IsActive = true;
		}

		/// <summary>
		/// Gets the sync frame editor view model
		/// </summary>
		public uc SyncFrame
		{
			get
			{
				return syncFrame;
			}
			private set
			{
				base.SetPropertyValue<uc>(value, ref syncFrame, "SyncFrame");
			}
		}

		/// <summary>
		/// Gets the command for editing the sync frame
		/// </summary>
		public ICommand EditSyncFrameCommand
		{
			get
			{
				return editSyncFrameCommand;
			}
		}

		/// <summary>
		/// Gets camera parameter view model
		/// </summary>
		public adx CameraParameters { get; } = new adx();

		/// <summary>
		/// Called when the camera parameters have been changed
		/// </summary>
		private void OnCameraParametersChanged(Object sender, EventArgs e)
		{
			UpdatePlayer();
		}
	}
}
