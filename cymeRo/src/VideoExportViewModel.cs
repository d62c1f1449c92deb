/*
 * Drives exporting the selected video tracks to a file and keeps the UI state for that export.
 * Changes to the selection and to its items recompute a save-blocking reason, which gates the save
 * command. Saving builds a FrameRecorder2 from VideoReader, Interval and re-encoded player tracks,
 * then starts it. Recorder status events may arrive off the UI thread. They are throttled through
 * a locked timestamp and marshalled to the main thread, which moves the player and finishes the
 * save.
 */
using cytaRia;
using cymeRo.Base.VideoSource;
using cymeRo.Core.Tasks;
using cymeRo.Records.ViewModel;
using cymeRo.ViewModel;
using zensaNix;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using TaskDialogInterop;

internal sealed class VideoExportViewModel : ViewModelBase
{
	/// <summary>
	/// Minimum spacing between player position updates while a save is running.
	/// </summary>
	private static readonly TimeSpan ProgressUpdateInterval = TimeSpan.FromSeconds(0.5);

	private bool showColorOptions;

	private IReadOnlyCollection<VideoResolution> colorResolutionItems;

	private VideoResolution? colorResolution;

	private int colorCompressionQuality = 70;

	private FramePlayer player;

	private FrameRange interval;

	private IFrameSource videoReader;

	private CodecFactory channelFactory;

	private readonly DelegateCommand saveCommand;

	private TaskViewModel saveTask;

	private EventHandler saveCompleted;

	private string saveDisableReason;

	private readonly ItemSelectionViewModel selection;

	private DateTime nextProgressUpdate;

	/// <summary>
	/// Guards nextProgressUpdate, which is read and written from recorder status callbacks as well
	/// as from Save.
	/// </summary>
	private readonly object progressLock = new object();

	public bool ShowColorOptions
	{
		get
		{
			return showColorOptions;
		}
		private set
		{
			SetPropertyValue(value, ref showColorOptions, "ShowColorOptions");
		}
	}

	public IReadOnlyCollection<VideoResolution> ColorResolutionItems
	{
		get
		{
			return colorResolutionItems;
		}
		private set
		{
			SetPropertyValue(value, ref colorResolutionItems, "ColorResolutionItems");
		}
	}

	public VideoResolution? ColorResolution
	{
		get
		{
			return colorResolution;
		}
		set
		{
			SetPropertyValue(value, ref colorResolution, "ColorResolution");
		}
	}

	public int ColorCompressionQuality
	{
		get
		{
			return colorCompressionQuality;
		}
		set
		{
			SetPropertyValue(value, ref colorCompressionQuality, "ColorCompressionQuality");
		}
	}

	public FramePlayer Player
	{
		get
		{
			return player;
		}
		set
		{
			if (SetPropertyValue(value, ref player, "Player"))
			{
				UpdateColorOptions();
			}
		}
	}

	public FrameRange Interval
	{
		get
		{
			return interval;
		}
		set
		{
			interval = value;
		}
	}

	public IFrameSource VideoReader
	{
		get
		{
			return videoReader;
		}
		set
		{
			SetPropertyValue(value, ref videoReader, "VideoReader");
		}
	}

	public CodecFactory ChannelFactory
	{
		get
		{
			return channelFactory;
		}
		set
		{
			channelFactory = value;
		}
	}

	public ICommand SaveCommand => saveCommand;

	public TaskViewModel SaveTask
	{
		get
		{
			return saveTask;
		}
		private set
		{
			SetPropertyValue(value, ref saveTask, "SaveTask", "IsSaving");
		}
	}

	/// <summary>
	/// True from the moment Save assigns SaveTask until OnSaveFinished clears it.
	/// </summary>
	public bool IsSaving => null != SaveTask;

	/// <summary>
	/// Lock-free add: if another thread swaps the delegate between the read and CompareExchange,
	/// the loop retries with the newer value, so no handler is lost.
	/// </summary>
	public void AddSaveCompletedHandler(EventHandler handler)
	{
		EventHandler eventHandler = saveCompleted;
		EventHandler eventHandler2;
		do
		{
			eventHandler2 = eventHandler;
			EventHandler value2 = (EventHandler)Delegate.Combine(eventHandler2, handler);
			eventHandler = Interlocked.CompareExchange(ref saveCompleted, value2, eventHandler2);
		}
		while ((object)eventHandler != eventHandler2);
	}

	public void RemoveSaveCompletedHandler(EventHandler handler)
	{
		EventHandler eventHandler = saveCompleted;
		EventHandler eventHandler2;
		do
		{
			eventHandler2 = eventHandler;
			EventHandler value2 = (EventHandler)Delegate.Remove(eventHandler2, handler);
			eventHandler = Interlocked.CompareExchange(ref saveCompleted, value2, eventHandler2);
		}
		while ((object)eventHandler != eventHandler2);
	}

	public string SaveDisableReason
	{
		get
		{
			return saveDisableReason;
		}
		private set
		{
			if (SetPropertyValue(value, ref saveDisableReason, "SaveDisableReason"))
			{
				saveCommand.InvalidateCanExecute();
			}
		}
	}

	/// <summary>
	/// saveCommand must be created before OnSelectionChanged runs, because the SaveDisableReason
	/// setter calls InvalidateCanExecute on it. The final call computes the initial reason and
	/// subscribes to the items already selected.
	/// </summary>
	public VideoExportViewModel(ItemSelectionViewModel selection)
	{
		this.selection = selection;
		selection.AddChangedHandler(delegate
		{
			OnSelectionChanged();
		});
		saveCommand = new DelegateCommand(Save, () => SaveDisableReason == null);
		OnSelectionChanged();
	}

	private void UpdateColorOptions()
	{
		// Only undistorted tracks whose HasAgvSettings returns false count, and a null player or
		// track list yields an empty set.
		IEnumerable<UndistortedFrameSource> sources = Player?.GetTracks()?.OfType<UndistortedFrameSource>().Where((UndistortedFrameSource source) => !source.HasAgvSettings()) ?? Enumerable.Empty<UndistortedFrameSource>();
		ICollection<UndistortedFrameSource> sourceList = sources.ToList();
		if (sourceList.Count == 0)
		{
			ShowColorOptions = false;
			ColorResolution = null;
			ColorResolutionItems = new VideoResolution[0];
			return;
		}
		VideoResolution? videoResolution = ColorResolution;
		// Each distinct width and height pair appears once, sorted by TotalPixels. For example,
		// sources 1280x720, 640x480 and 1280x720 give [640x480, 1280x720].
		ColorResolutionItems = (from resolution in sourceList.Select((UndistortedFrameSource source) => new VideoResolution(source.GetSettingsWidth(), source.GetSettingsHeight())).Distinct()
			orderby resolution.TotalPixels
			select resolution).ToArray();
		// A previous choice that is still offered is kept. Otherwise the smallest resolution is
		// picked, so a stale 1920x1080 in the example above becomes 640x480.
		if (!videoResolution.HasValue || !ColorResolutionItems.Contains(videoResolution.Value))
		{
			ColorResolution = ColorResolutionItems.FirstOrDefault();
		}
		ShowColorOptions = true;
	}

	private DateTime GetNextProgressUpdate()
	{
		lock (progressLock)
		{
			return nextProgressUpdate;
		}
	}

	private void SetNextProgressUpdate(DateTime time)
	{
		lock (progressLock)
		{
			nextProgressUpdate = time;
		}
	}

	private void Save()
	{
		// The reason is recomputed here because the command could run on a stale CanExecute
		// result.
		UpdateSaveDisableReason();
		if (SaveDisableReason != null)
		{
			return;
		}
		if (Player == null)
		{
			throw new InvalidOperationException($"{"Player"} cannot be null.");
		}
		if (VideoReader == null)
		{
			throw new InvalidOperationException($"{"VideoReader"} cannot be null.");
		}
		if (ChannelFactory == null)
		{
			throw new InvalidOperationException($"{"ChannelFactory"} cannot be null.");
		}
		IDialogService dialogService = ServiceLocator.GetRequiredService<IDialogService>();
		// When any item is converted and has no camera parameters, the dialog must return true or
		// the save is abandoned.
		if (selection.Items.Any((VideoSourceViewModel item) => item.IsVideoConvertedAndHasNoCameraParameters) && !dialogService.FileEquals("Track Recorder", LocalizedStrings3.LocalizedText011()))
		{
			return;
		}
		RecordedFile file = dialogService.CreatePrompt("Track Recorder", null, ImageFileTypes.Default.FileDialogFilter);
		// A null file from the prompt ends the method without touching the player or starting a
		// task.
		if (file != null)
		{
			Player.Stop();
			// The player is stopped before the recorder reads from the same source.
			FrameRecorder2 recorder = new FrameRecorder2(VideoReader, Interval);
			recorder.SetCameraFrames(CreateEncodedSources());
			recorder.ColorCompressionQuality = ColorCompressionQuality;
			// Items that share a file name contribute it once, one name per line.
			recorder.SetDisplayName(string.Join(Environment.NewLine, (from item in selection.Items
				select item.FileName).Distinct()));
			recorder.SetDescription(file.FileName);
			recorder.AddStatusChangedHandler(OnSaveTaskStatusChanged);
			SaveTask = new TaskViewModel(recorder);
			dialogService.AttachProgress(SaveTask);
			// Seeding the timestamp before Start delays the first position update by one interval.
			SetNextProgressUpdate(DateTime.UtcNow + ProgressUpdateInterval);
			recorder.Start();
		}
	}

	/// <summary>
	/// The sequence is lazy, so CreateEncodedSource runs when the recorder enumerates it. Each
	/// created device must be an UndistortedFrameSource, or Cast throws during that enumeration.
	/// </summary>
	private IEnumerable<UndistortedFrameSource> CreateEncodedSources()
	{
		return Player.GetTracks().OfType<UndistortedFrameSource>().Select(CreateEncodedSource)
			.Cast<UndistortedFrameSource>();
	}

	/// <summary>
	/// The task is paused while the player is moved, then resumed only if the pause took effect.
	/// With Interval 100..300, 50 written frames put the player at 150, and 250 written frames
	/// clamp it to 300.
	/// </summary>
	private void UpdatePlayerPosition()
	{
		if (SaveTask != null && SaveTask.Task.Status == TaskStatus.InProgress)
		{
			SaveTask.Task.Pause();
			Player.FrameIndex = Math.Min(Interval.GetStart() + ((FrameRecorder2)SaveTask.Task).GetWrittenFrameCount(), Interval.GetEnd());
			if (SaveTask.Task.Status == TaskStatus.Paused)
			{
				SaveTask.Task.Resume();
			}
		}
	}

	private void UpdateSaveDisableReason()
	{
		SaveDisableReason = GetSaveDisableReason();
	}

	/// <summary>
	/// The first failing check wins, so the order of these tests decides which message the user
	/// sees.
	/// </summary>
	private string GetSaveDisableReason()
	{
		if (selection.Items.Count == 0)
		{
			return "The scene is empty.";
		}
		if (selection.Items.Any((VideoSourceViewModel item) => item.SourceIndex < 0))
		{
			return $"Compatible {"device index"} cannot be negative.";
		}
		if (selection.Items.Any((VideoSourceViewModel item) => !item.HasVideoChannels))
		{
			return "To save tracks, each device needs video channels. " + "Please check your VCS scene, maybe some entries were not loaded.";
		}
		if (selection.Items.Any((VideoSourceViewModel item) => item.IsSomeBackgroundDataMissing))
		{
			return "Depth data is available, but background for segmentation model was not recorded for some sources. " + "This can lead to unexpected results.";
		}
		if (ItemExtensions.RequiresSyncCheck(selection))
		{
			return "Unable to save tracks: no video channels found.";
		}
		return null;
	}

	/// <summary>
	/// Removing before adding keeps each item subscribed once, even though every selection change
	/// calls this again.
	/// </summary>
	private void SubscribeToItems()
	{
		foreach (VideoSourceViewModel item in selection.Items)
		{
			item.PropertyChanged -= OnItemPropertyChanged;
			item.PropertyChanged += OnItemPropertyChanged;
		}
	}

	private void OnSelectionChanged()
	{
		SubscribeToItems();
		UpdateSaveDisableReason();
	}

	/// <summary>
	/// Items that have left the selection unsubscribe themselves here, on their next property
	/// change, and do not affect the reason.
	/// </summary>
	private void OnItemPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
	{
		if (!selection.Items.Contains((VideoSourceViewModel)sender))
		{
			((VideoSourceViewModel)sender).PropertyChanged -= OnItemPropertyChanged;
		}
		else
		{
			UpdateSaveDisableReason();
		}
	}

	/// <summary>
	/// The check and the set of the timestamp are separate locked steps, so the throttle is
	/// approximate across threads. UI work is always posted to the main thread.
	/// </summary>
	private void OnSaveTaskStatusChanged(object sender, EventArgs e)
	{
		FrameRecorder2 recorder = (FrameRecorder2)sender;
		switch (recorder.Status)
		{
		case TaskStatus.InProgress:
			if (DateTime.UtcNow >= GetNextProgressUpdate())
			{
				SetNextProgressUpdate(DateTime.UtcNow + ProgressUpdateInterval);
				ViewModelHelper.BeginInvokeOnMainThread(UpdatePlayerPosition);
			}
			break;
		case TaskStatus.Completed:
		case TaskStatus.Error:
			// Unsubscribing on a final status stops further callbacks for this recorder.
			recorder.RemoveStatusChangedHandler(OnSaveTaskStatusChanged);
			ViewModelHelper.BeginInvokeOnMainThread(OnSaveFinished);
			break;
		}
	}

	private void OnSaveFinished()
	{
		IDialogService dialogService = ServiceLocator.GetRequiredService<IDialogService>();
		// The recorder is read from SaveTask before SaveTask is cleared, which also flips IsSaving
		// back to false.
		FrameRecorder2 recorder = (FrameRecorder2)SaveTask.Task;
		dialogService.DetachProgress(SaveTask);
		SaveTask = null;
		// The player lands on the last written frame, using the same clamping as
		// UpdatePlayerPosition.
		Player.FrameIndex = Math.Min(Interval.GetStart() + recorder.GetWrittenFrameCount(), Interval.GetEnd());
		if (recorder.Status == TaskStatus.Error && !recorder.IsFailed())
		{
			dialogService.MoveFile("Track Recorder", "Saving tracks has failed:" + Environment.NewLine + recorder.ErrorMessage);
		}
		else
		{
			// Any other final state, such as Error with IsFailed true, ends here silently after
			// the cleanup above.
			if (recorder.Status != TaskStatus.Completed)
			{
				return;
			}
			// Listeners added through AddSaveCompletedHandler run only after a completed save.
			saveCompleted?.Invoke(this, EventArgs.Empty);
			ServiceLocator.GetService<EventBus>().Publish(new RecordEventArgs(new RecordViewModel(recorder.GetDescription(), false)));
			TaskDialogResult result = dialogService.ShowTaskDialog(new TaskDialogOptions
			{
				Title = "Track Recorder",
				MainInstruction = "Tracks file has been saved successfully.",
				MainIcon = VistaTaskDialogIcon.Information,
				CommandButtons = new string[3] { "Play it", "Open folder", "OK" },
				DefaultButtonIndex = 2
			});
			IFileOperations fileOperations = ServiceLocator.GetRequiredService<IFileOperations>();
			// Button indexes follow the CommandButtons order. Index 2 (OK) and any other result
			// need no action.
			switch (result.CommandButtonResult)
			{
			case 0:
				fileOperations.SetReadOnly(recorder.GetDescription(), true);
				break;
			case 1:
				fileOperations.OpenFolder(recorder.GetDescription());
				break;
			}
		}
	}

	private IDeviceInfo2 CreateEncodedSource(UndistortedFrameSource source)
	{
		// Vendor and product ids select the recording entry and frame reader child for this
		// source, so ids missing from those lists fail the lookup.
		return ChannelFactory.Create(source.GetVendorId(), source.GetProductId(), VideoReader.GetRecordingInfo().GetFrameEntries()[source.GetVendorId()].GetFrameList()[source.GetProductId()], VideoReader.GetFrameReader().GetFrameList()[source.GetVendorId()].GetChildren()[source.GetProductId()], false);
	}
}
