/*
 * Keeps the sync frame of one video source and the playback panel used to choose it, and can scan
 * that video for flashes in the background. The sync frame is stored as this source's offset in
 * the shared FrameRecorder. Setting Video rebuilds the frame-range track and the player. IsActive
 * and IsDetectingFlashes decide, through UpdateDisplay, whether a PlaybackViewModel exists, so
 * Display is null whenever the panel is inactive, the video has no reader, or its camera index is
 * negative. Every sync change passes through SetSyncFrame, which writes the offset, pushes it to
 * the video, moves the track start and raises the frame-changed event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using zensaNix;

/// <summary>
/// View model for a video panel.
/// </summary>
internal sealed class VideoSyncViewModel : ViewModelBase, IDisposable, IProgressReporter
{
	/// <summary>
	/// Holds an offset per source index; GetOffset returning null means this source has no sync
	/// frame.
	/// </summary>
	private readonly FrameRecorder model;

	/// <summary>
	/// Rebuilt for each video with that reader's frame count; its interval start mirrors the sync
	/// frame, and edits to it come back through SyncFrameBridge.
	/// </summary>
	private FrameRangeModel track;

	private bool isActive;

	private VideoSourceViewModel video;

	private PlaybackViewModel display;

	private readonly DelegateCommand setCurrentFrameAsSync;

	private readonly DelegateCommand resetSyncFrame;

	private readonly DelegateCommand goToSyncFrame;

	private readonly DelegateCommand setCombinedFrameAsSync;

	private readonly DelegateCommand increaseSyncFrame;

	private readonly DelegateCommand decreaseSyncFrame;

	private EventHandler syncFrameChanged;

	private readonly DelegateCommand detectFlashes;

	/// <summary>
	/// Non-null only while StartDetectingFlashes is running; both cancellation and the worker's
	/// token read it.
	/// </summary>
	private CancellationTokenSource detectFlashesCts;

	private readonly DelegateCommand cancelFlashesDetection;

	private bool isDetectingFlashes;

	/// <summary>
	/// Null means no progress has been reported yet for the current scan.
	/// </summary>
	private double? progress;

	private EventHandler progressChanged;

	private readonly DelegateCommand goToFlash;

	/// <summary>
	/// Initializes a new instance of the <see cref="VideoSyncViewModel"/> class.
	/// </summary>
	/// <param name="model">The model</param>
	public VideoSyncViewModel(FrameRecorder model)
	{
		this.model = model;
		setCurrentFrameAsSync = new DelegateCommand(SetCurrentFrameAsSync, CanSetCurrentFrameAsSync);
		resetSyncFrame = new DelegateCommand(delegate
		{
			SetSyncFrame(null);
		}, CanResetSyncFrame);
		goToSyncFrame = new DelegateCommand(GoToSyncFrame, () => IsActive && IsSyncFrameSet());
		setCombinedFrameAsSync = new DelegateCommand(SetCombinedFrameAsSync, CanExecuteSetCombinedFrameAsSync);
		increaseSyncFrame = new DelegateCommand(IncreaseSyncFrameIndex, CanIncreaseSyncFrame);
		decreaseSyncFrame = new DelegateCommand(DecreaseSyncFrameIndex, CanDecreaseSyncFrame);
		detectFlashes = new DelegateCommand(StartDetectingFlashes, CanDetectFlashes);
		cancelFlashesDetection = new DelegateCommand(CancelFlashesDetection, () => IsDetectingFlashes);
		// The command parameter is converted to an int whose sign gives the search direction.
		goToFlash = new DelegateCommand(delegate(object p)
		{
			GoToFlash(Convert.ToInt32(p));
		}, (object p) => CanGoToFlash(Convert.ToInt32(p)));
	}

	public void Dispose()
	{
		cytaRia.DisposableHelper.SafeDispose(this.Display);
	}

	public bool IsActive
	{
		get
		{
			return isActive;
		}
		set
		{
			// On a change it notifies a second property, creates or drops the player, re-syncs the
			// track, and refreshes the commands whose CanExecute depends on IsActive.
			if (SetPropertyValue(value, ref isActive, EncryptedResourceLoader.GetString(382307191)))
			{
				OnPropertyChanged(EncryptedResourceLoader.GetString(382306952));
				UpdateDisplay();
				UpdateTrack();
				this.setCurrentFrameAsSync.InvalidateCanExecute();
				this.resetSyncFrame.InvalidateCanExecute();
				this.goToSyncFrame.InvalidateCanExecute();
				this.detectFlashes.InvalidateCanExecute();
				this.goToFlash.InvalidateCanExecute();
			}
		}
	}

	public bool IsMainTabActive
	{
		get
		{
			return IsActive && !this.IsDetectingFlashes;
		}
		set
		{
			// Only a change from true to false has an effect: it deactivates the panel; assigning
			// true does nothing.
			if (!value && this.IsMainTabActive)
			{
				IsActive = false;
			}
		}
	}

	public VideoSourceViewModel Video
	{
		get
		{
			return video;
		}
		set
		{
			// A video with a negative source index is stored as null, so every later check treats
			// it as absent.
			if ((value?.SourceIndex ?? (-1)) < 0)
			{
				value = null;
			}
			if (SetPropertyValue(value, ref video, EncryptedResourceLoader.GetString(382306962)))
			{
				// The player is bound to the previous video's reader, so it is rebuilt for the new one.
				if (display != null)
				{
					// Display is set to null before the old player is disposed, so bindings let go
					// of it before disposal.
					PlaybackViewModel oldDisplay = Display;
					Display = null;
					oldDisplay.Dispose();
				}
				UpdateDisplay();
				if (value != null)
				{
					// The track length follows the new reader's frame count, and interval changes
					// feed back into the sync frame.
					this.track = new FrameRangeModel(value.Reader.FrameCount, true);
					this.track.AddIntervalChanged(SyncFrameBridge);
				}
				else
				{
					this.track = null;
				}
				// UpdateDisplay above may already have built a player bound to the previous track,
				// so the player is rebound to the new one here.
				this.Display?.TimeTrackSelection?.SetModel(this.track);
				UpdateTrack();
				this.setCurrentFrameAsSync.InvalidateCanExecute();
				this.resetSyncFrame.InvalidateCanExecute();
				this.goToSyncFrame.InvalidateCanExecute();
				this.setCombinedFrameAsSync.InvalidateCanExecute();
				this.increaseSyncFrame.InvalidateCanExecute();
				this.decreaseSyncFrame.InvalidateCanExecute();
				UpdateCommands();
			}
		}
	}

	public PlaybackViewModel Display
	{
		get
		{
			return display;
		}
		private set
		{
			PlaybackViewModel value2 = value;
			SetPropertyValue(value2, ref display, EncryptedResourceLoader.GetString(382306982));
		}
	}

	private void UpdateDisplay()
	{
		bool canPlay;
		// A player is needed only when the panel is active, the video has a reader and its camera
		// index is zero or more.
		if (IsActive)
		{
			if (Video?.Reader != null)
			{
				VideoSourceViewModel video = Video;
				if (video == null)
				{
					canPlay = false;
				}
				else
				{
					canPlay = video.CameraIndex >= 0;
				}
			}
			else
			{
				canPlay = false;
			}
		}
		else
		{
			canPlay = false;
		}
		bool needsPlayer = canPlay;
		if (needsPlayer)
		{
			if (display == null)
			{
				// A new player starts on the sync frame if one is set, otherwise on frame 0.
				Display = new PlaybackViewModel(Video.Reader, Video.CameraIndex, Video.VideoPanelScreen?.Name, null);
				Display.Player.AddStopped(OnPlaybackStopped);
				Display.TimeTrackSelection.SetModel(this.track);
				SetCurrentFrame();
			}
		}
		else if (!needsPlayer && display != null)
		{
			PlaybackViewModel disposeOnlyObject = Display;
			Display = null;
			disposeOnlyObject.Dispose();
		}
		if (display != null)
		{
			// Playback controls stay disabled while a flash scan runs.
			Display.PlaybackControlsEnabled = !IsDetectingFlashes;
		}
	}

	private void SetCurrentFrame()
	{
		if (IsSyncFrameSet())
		{
			this.GoToSyncFrame();
		}
		else
		{
			Display.Player.FrameIndex = 0;
		}
	}

	private void UpdateTrack()
	{
		int? syncFrame = GetSyncFrame();
		if (syncFrame.HasValue)
		{
			// When the sync frame is cleared, the track keeps its last start but is hidden below.
			this.track?.SetStart(syncFrame.Value);
		}
		if (display != null)
		{
			Display.TimeTrackSelection.IsVisible = syncFrame.HasValue;
		}
	}

	private void SyncFrameBridge(object sender, EventArgs e)
	{
		if (Video != null)
		{
			// SetSyncFrame ignores a value equal to the current offset, which ends the round trip
			// when UpdateTrack writes the same start back to the track.
			SetSyncFrame(this.track.Interval.GetStart());
		}
	}

	private void OnPlaybackStopped(object sender, EventArgs e)
	{
		// The flash commands are refreshed on the main thread because their CanExecute reads the
		// player's frame index.
		cymeRo.ViewModel.ViewModelHelper.BeginInvokeOnMainThread(OnPlaybackStoppedMainThread);
	}

	public ICommand SetCurrentFrameAsSyncCommand => this.setCurrentFrameAsSync;

	public ICommand ResetSyncFrameCommand => this.resetSyncFrame;

	public ICommand GoToSyncFrameCommand => this.goToSyncFrame;

	public ICommand SetCombinedFrameAsSyncCommand => this.setCombinedFrameAsSync;

	public ICommand IncreaseSyncFrameCommand => this.increaseSyncFrame;

	public ICommand DecreaseSyncFrameCommand => this.decreaseSyncFrame;

	public void AddFrameChangedHandler(EventHandler value)
	{
		// Lock-free add: the swap is retried until no other thread replaced the delegate between
		// the read and the CompareExchange.
		EventHandler current = this.syncFrameChanged;
		EventHandler previous;
		do
		{
			previous = current;
			EventHandler updated = (EventHandler)Delegate.Combine(previous, value);
			current = Interlocked.CompareExchange(ref this.syncFrameChanged, updated, previous);
		}
		while (current != previous);
	}

	public void RemoveFrameChangedHandler(EventHandler value)
	{
		EventHandler current = this.syncFrameChanged;
		EventHandler previous;
		do
		{
			previous = current;
			EventHandler updated = (EventHandler)Delegate.Remove(previous, value);
			current = Interlocked.CompareExchange(ref this.syncFrameChanged, updated, previous);
		}
		while (current != previous);
	}

	private void SetCurrentFrameAsSync()
	{
		this.SetSyncFrame(Display.Player.FrameIndex);
	}

	private void GoToSyncFrame()
	{
		// Does nothing when no offset is stored; Display must exist.
		int? syncFrame = model.GetOffset(Video.SourceIndex);
		if (syncFrame.HasValue)
		{
			Display.Player.FrameIndex = syncFrame.Value;
		}
	}

	private bool CanExecuteSetCombinedFrameAsSync(object parameter)
	{
		return TryParseFrame(parameter, out _);
	}

	/// <summary>
	/// The parameter is a 1-based combined frame number: "5" gives 4. It is valid when 0 &lt;=
	/// result &lt; model.FrameCount. Conversion failures and a missing video return false.
	/// </summary>
	private bool TryParseFrame(object parameter, out int result)
	{
		result = -1;
		if (Video == null)
		{
			return false;
		}
		try
		{
			result = Convert.ToInt32(parameter);
			result--;
		}
		catch
		{
			return false;
		}
		if (0 <= result)
		{
			return result < model.FrameCount;
		}
		return false;
	}

	private void SetCombinedFrameAsSync(object parameter)
	{
		if (this.TryParseFrame(parameter, out var result))
		{
			int sourceIndex = Video.SourceIndex;
			// Maps the combined frame index to the matching frame index of this source.
			int sourceFrame = model.GetFrameIndex(result, sourceIndex);
			int frame = sourceFrame;
			this.SetSyncFrame(frame);
		}
	}

	private bool CanIncreaseSyncFrame()
	{
		// Lifted comparison: with no sync frame or no reader it is false. With 100 frames,
		// increasing is allowed while the sync frame is below 99.
		return GetSyncFrame() < Video?.Reader?.FrameCount - 1;
	}

	private void IncreaseSyncFrameIndex()
	{
		int? syncFrame = GetSyncFrame();
		if (syncFrame.HasValue && syncFrame < Video.Reader.FrameCount - 1)
		{
			SetSyncFrame(syncFrame + 1);
		}
	}

	private bool CanDecreaseSyncFrame()
	{
		int? syncFrame = GetSyncFrame();
		// A missing sync frame compares as false.
		return syncFrame > 0;
	}

	private void DecreaseSyncFrameIndex()
	{
		int? syncFrame = GetSyncFrame();
		if (syncFrame.HasValue && syncFrame > 0)
		{
			SetSyncFrame((!syncFrame.HasValue) ? null : new int?(syncFrame.Value - 1));
		}
	}

	private int? GetSyncFrame()
	{
		// Null when there is no video or its source index is negative.
		if (!(this.Video?.SourceIndex >= 0))
		{
			return null;
		}
		return model.GetOffset(Video.SourceIndex);
	}

	private bool IsSyncFrameSet()
	{
		return GetSyncFrame().HasValue;
	}

	private void SetSyncFrame(int? frame)
	{
		int? syncFrame = GetSyncFrame();
		int? current = syncFrame;
		int? requested = frame;
		// Compares both the value and HasValue, so null and 0 count as different. An unchanged
		// value raises no event and refreshes nothing.
		if (!(current.GetValueOrDefault() == requested.GetValueOrDefault() & current.HasValue == requested.HasValue))
		{
			// Passing null clears this source's offset.
			model.SetSourceOffset(Video.SourceIndex, frame);
			Video.UpdateSyncFrameInfo(GetSyncFrame());
			UpdateTrack();
			this.resetSyncFrame.InvalidateCanExecute();
			this.goToSyncFrame.InvalidateCanExecute();
			this.increaseSyncFrame.InvalidateCanExecute();
			this.decreaseSyncFrame.InvalidateCanExecute();
			this.syncFrameChanged?.Invoke(this, EventArgs.Empty);
		}
	}

	public ICommand DetectFlashesCommand => this.detectFlashes;

	public string DetectFlashesDisableReason
	{
		get
		{
			// A missing color channel is checked before an existing result; null means detection
			// is allowed, and CanDetectFlashes relies on that.
			if (!(Video?.HasColorChannel ?? false))
			{
				return EncryptedResourceLoader.GetString(382311466);
			}
			if (Video?.DetectedFlashes != null)
			{
				return EncryptedResourceLoader.GetString(382311519);
			}
			return null;
		}
	}

	public ICommand CancelFlashesDetectionCommand => this.cancelFlashesDetection;

	public bool IsDetectingFlashes
	{
		get
		{
			return isDetectingFlashes;
		}
		private set
		{
			if (SetPropertyValue(value, ref isDetectingFlashes, EncryptedResourceLoader.GetString(382309982)))
			{
				UpdateCommands();
				OnPropertyChanged(EncryptedResourceLoader.GetString(382306952));
				UpdateDisplay();
			}
		}
	}

	public double? Progress
	{
		get
		{
			return progress;
		}
		private set
		{
			double? value2 = value;
			if (SetPropertyValue(value2, ref progress, EncryptedResourceLoader.GetString(382307093)))
			{
				this.progressChanged?.Invoke(this, EventArgs.Empty);
			}
		}
	}

	public event EventHandler ProgressChanged
	{
		add
		{
			EventHandler current = this.progressChanged;
			EventHandler previous;
			do
			{
				previous = current;
				EventHandler updated = (EventHandler)Delegate.Combine(previous, value);
				current = Interlocked.CompareExchange(ref this.progressChanged, updated, previous);
			}
			while (current != previous);
		}
		remove
		{
			EventHandler current = this.progressChanged;
			EventHandler previous;
			do
			{
				previous = current;
				EventHandler updated = (EventHandler)Delegate.Remove(previous, value);
				current = Interlocked.CompareExchange(ref this.progressChanged, updated, previous);
			}
			while (current != previous);
		}
	}

	public ICommand GoToFlashCommand => this.goToFlash;

	private bool CanDetectFlashes()
	{
		if (!IsActive || DetectFlashesDisableReason != null)
		{
			return false;
		}
		return !IsDetectingFlashes;
	}

	private async void StartDetectingFlashes()
	{
		if (!CanDetectFlashes())
		{
			return;
		}
		IDialogService dialogService = cytaRia.ServiceLocator.GetService<IDialogService>();
		// Progress is reset before the dialog service attaches to this reporter.
		this.Progress = null;
		dialogService.AttachProgress(this);
		IsDetectingFlashes = true;
		using (CancellationTokenSource cts = new CancellationTokenSource())
		{
			// Stored in the field so that CancelFlashesDetection and the worker's token use this
			// source.
			this.detectFlashesCts = cts;
			IReadOnlyList<FlashDetector> flashSequences = null;
			try
			{
				flashSequences = await Task.Run(DetectFlashesAsync);
			}
			catch (OperationCanceledException)
			{
			}
			catch (Exception)
			{
				// Any other scan failure ends the run without a result.
			}
			// A cancelled run discards its result and shows no message. A failed run leaves
			// flashSequences null, so any earlier stored result is kept.
			if (!this.detectFlashesCts.IsCancellationRequested)
			{
				if (flashSequences?.Count > 0)
				{
					Video.DetectedFlashes = flashSequences[0];
				}
				// The message appears whenever the stored result has zero flashes, including an
				// earlier result kept because this run produced none.
				if (Video.DetectedFlashes?.FlashCount() == 0)
				{
					cymeRo.ViewModel.ViewModelHelper.SafeShowMessage(EncryptedResourceLoader.GetString(382311654), EncryptedResourceLoader.GetString(382311438));
				}
			}
			flashSequences = null;
		}
		// Cleared after the using block has disposed the source; resetting IsDetectingFlashes then
		// re-enables the commands and player controls.
		this.detectFlashesCts = null;
		IsDetectingFlashes = false;
		dialogService.DetachProgress(this);
	}

	private void CancelFlashesDetection()
	{
		detectFlashesCts?.Cancel();
	}

	/// <summary>
	/// Whether candidate frame can be selected.
	/// </summary>
	/// <param name="value">Direction to search for a flash: positive for forward, negative for backward</param>
	/// <returns>True if the current frame index exists and a detected flash lies in the specified direction</returns>
	private bool CanGoToFlash(int value)
	{
		if (!IsActive || IsDetectingFlashes)
		{
			return false;
		}
		FlashDetector detectedFlashes = this.Video?.DetectedFlashes;
		int? frameIndex = this.Display?.Player?.FrameIndex;
		if (detectedFlashes == null || !frameIndex.HasValue)
		{
			return false;
		}
		// A flash time is rounded to a frame. For value 1 at frame 10, a flash at 10.4 rounds to
		// 10 and does not count, while one at 12 does.
		return detectedFlashes.DetectedFlashes.Exists((FlashDetector.Flash a) => value * (Math.Round(a.Time) - frameIndex.Value) > 0.0);
	}

	/// <summary>
	/// Moves playback to the nearest detected flash in the specified direction.
	/// </summary>
	/// <param name="value">Direction to search for a flash: positive for forward, negative for backward</param>
	private void GoToFlash(int value)
	{
		if (!CanGoToFlash(value))
		{
			return;
		}
		int currentFrame = this.Display.Player.FrameIndex;
		// Sorting by value * frame gives ascending order going forward and descending order going
		// backward, so the first match is the nearest one. With flashes at 5, 12 and 30 and the
		// current frame 10, forward gives 12 and backward gives 5.
		IEnumerable<int?> source = from a in this.Video.DetectedFlashes.DetectedFlashes
			select (int?)(int)Math.Round(a.Time) into a
			orderby value * a
			select a;
		int? nextFlash = source.FirstOrDefault((int? a) => value * (a - currentFrame) > 0);
		if (nextFlash.HasValue)
		{
			this.Display.Playback.GoToFrame(nextFlash.Value);
		}
	}

	private void UpdateCommands()
	{
		this.detectFlashes.InvalidateCanExecute();
		OnPropertyChanged(EncryptedResourceLoader.GetString(382311541));
		this.cancelFlashesDetection.InvalidateCanExecute();
		goToFlash.InvalidateCanExecute();
	}

	private bool CanSetCurrentFrameAsSync()
	{
		return IsActive && Video != null && display != null;
	}

	private bool CanResetSyncFrame()
	{
		if (IsActive)
		{
			return IsSyncFrameSet();
		}
		return false;
	}

	private void GoToFlash(object p)
	{
		this.GoToFlash(Convert.ToInt32(p));
	}

	private void OnPlaybackStoppedMainThread()
	{
		this.goToFlash.InvalidateCanExecute();
	}

	private IReadOnlyList<FlashDetector> DetectFlashesAsync()
	{
		ClipBuilder clipBuilder = new ClipBuilder();
		// Progress is the share of processed frames: 50 of 200 gives 0.25.
		int frameCount = Display.Player.FrameCount;
		int completedFrames = 0;
		clipBuilder.AddFrameHandler(delegate
		{
			// The counter is updated in the frame handler, and each fraction is posted to the main
			// thread to set Progress.
			int completed = ++completedFrames;
			double fraction = completed / (double)frameCount;
			cymeRo.ViewModel.ViewModelHelper.BeginInvokeOnMainThread(delegate
			{
				Progress = fraction;
			});
		});
		// Single throws unless exactly one track has no HasAgvSettings; StartDetectingFlashes
		// catches that as a failed run.
		DeviceSource source = Display.Player.GetTracks().OfType<DeviceSource>().Single((DeviceSource a) => !a.HasAgvSettings());
		// The token comes from detectFlashesCts, so CancelFlashesDetection stops this build.
		return clipBuilder.BuildClips(Display.Player, new DeviceSource[1] { source }, this.detectFlashesCts.Token);
	}
}
