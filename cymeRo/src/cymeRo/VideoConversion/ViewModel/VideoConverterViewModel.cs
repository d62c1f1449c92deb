/*
 * Runs one video conversion at a time and queues the rest: BeginConvert starts a task at once when
 * idle and otherwise appends it to the queue. StartTask routes the task's status updates to a
 * throttled preview refresh into a WriteableBitmap, attaches progress to the dialog service and
 * publishes the destination file on the event bus. The continuation of the task's Start runs
 * AfterConvert on the UI synchronization context, which resets the state and then either drops the
 * queue after an exit request or starts the next queued task. When the app exits while work
 * remains, the exit is cancelled and the user chooses between stopping and waiting.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using cytaRia;
using cymeRo.BusEvents;
using cymeRo.Core.Tasks;
using cymeRo.ViewModel;
using zensaNix;
using TaskDialogInterop;
using TaskStatus = cymeRo.Core.Tasks.TaskStatus;

namespace cymeRo.VideoConversion.ViewModel
{
	internal class VideoConverterViewModel : ModuleViewModelBase
	{
		public static readonly String RIBBON_TAB_CONVERTING = "Converting";

		#region [ Private Fields ]

		/// <summary>
		/// Set by OnAppExiting and consumed once by AfterConvert, which then clears the queue
		/// instead of starting the next task.
		/// </summary>
		private Boolean needToExitFromApplication;
		private ConversionTask currentTask;
		private readonly DelegateCommand cancelCommand;
		private DelegateCommand clearQueueCommand;
		private TaskViewModel currentConversion;
		private String conversionTitle = String.Empty;
		private TimeSpan nextPreviewMoment = TimeSpan.Zero;
		private WriteableBitmap previewBitmap;

		/// <summary>
		/// Tasks waiting behind currentTask, taken first in, first out from index 0; a waiting task
		/// that leaves the Enqueued status removes itself.
		/// </summary>
		private readonly List<ConversionTask> queue = new List<ConversionTask>();
		private readonly IEnumerable<String> ribbonTabsUsedByModule = new[] { RIBBON_TAB_CONVERTING };

		#endregion

		public VideoConverterViewModel()
		{
			cancelCommand = new DelegateCommand(Cancel, () => IsConverting);
			clearQueueCommand = new DelegateCommand(ClearQueue, () => EnqueuedCount > 0);

			var eventBus = ServiceLocator.GetService<EventBus>();
			eventBus?.Subscribe<ExitingEventArgs>(OnAppExiting);
		}

		#region [ Public Properties ]

		public override IEnumerable<String> ResourceNamesForRibbonTabs
		{
			get { return ribbonTabsUsedByModule; }
		}

		public override bool AreRibbonTabsModal
		{
			// Modal only while a task runs that cannot go to the background; with no current task
			// the tabs are never modal.
			get { return (currentTask == null) ? false : !currentTask.CanWorkInBackground; }
		}

		public ICommand CancelCommand
		{
			get { return cancelCommand; }
		}

		public Int32 EnqueuedCount
		{
			get { return queue.Count; }
		}

		public ICommand ClearQueueCommand
		{
			get { return clearQueueCommand; }
		}
		private void Cancel()
		{
			// можно было бы и подтверждение запрашивать,
			// но с учетом возможности отмены конверсии в фоне - не нужно
			currentTask?.Cancel();
		}

		public TaskViewModel CurrentConversion
		{
			get { return currentConversion; }
			private set { SetPropertyValue(value, ref currentConversion, "CurrentConversion", "IsConverting"); }
		}

		public Boolean IsConverting
		{
			get { return CurrentConversion != null; }
		}

		public String ConversionTitle
		{
			get { return conversionTitle; }
			private set { SetPropertyValue(value, ref conversionTitle, "ConversionTitle"); }
		}

		public BitmapSource PreviewBitmap
		{
			get { return previewBitmap; }
		}

		#endregion

		/// <summary>
		/// The converter is built lazily through the factory, so nothing is opened until the task
		/// itself creates it; the returned task lets the caller track it whether it started or was
		/// queued.
		/// </summary>
		public ConversionTask BeginConvert(String sourceFileName, String destinationFileName, Int32 jpegCompressionQuality, Boolean allowGoingBackground = false)
		{
			var task = new ConversionTask(
				sourceFileName,
				destinationFileName,
				() => CreateConverter(sourceFileName, destinationFileName, jpegCompressionQuality),
				allowGoingBackground
			);

			if (IsConverting)
				EnqueueTask(task);
			else
				StartTask(task);

			return task;
		}

		private static IRecordingBuffer CreateConverter(String sourceFileName, String destinationFileName, Int32 jpegCompressionQuality)
		{
			// Recorder-format sources go to KinectRecorder; every other extension is handled by
			// BackgroundFrameReader.
			if (KinectRecorder.RecordingFileType.IsMatchingExtension(sourceFileName))
				return new KinectRecorder(sourceFileName, destinationFileName, jpegCompressionQuality);
			else
				return new BackgroundFrameReader(sourceFileName, destinationFileName, jpegCompressionQuality);
		}

		private void StartTask(ConversionTask task)
		{
			// Reset so the first status update of the new task draws a preview immediately instead
			// of waiting for the old task's threshold.
			nextPreviewMoment = TimeSpan.Zero;

			// Example: source "D:\rec\clip.xef" and destination "out.avi" give "clip (.xef), .avi
			// (видео)".
			ConversionTitle =
				Path.GetFileNameWithoutExtension(task.SourceFileFullName) + " (" + Path.GetExtension(task.SourceFileFullName) + "), " +
				Path.GetExtension(task.DestinationFileFullName) + " (видео)";

			currentTask = task;
			currentTask.StatusUpdated += CurrentItem_StatusUpdated;
			// The scheduler captures the current context, so StartTask must run on the UI thread;
			// ContinueWith without options runs AfterConvert whether the task completed, faulted
			// or was cancelled.
			currentTask.Start()
				.ContinueWith(_ => this.AfterConvert(), TaskScheduler.FromCurrentSynchronizationContext());

			// Must be set before RegisterMainProgressProvider, which does nothing while
			// IsConverting is false.
			CurrentConversion = new TaskViewModel(currentTask);
			RegisterMainProgressProvider();

			ServiceLocator.GetService<EventBus>()?.Publish(new FileEventArgs(currentTask.DestinationFileFullName));

			// Destination size is read only after Prepare; on error previewBitmap stays null and
			// UpdateProgress skips drawing.
			currentTask.Prepare();
			if (currentTask.Status != TaskStatus.Error)
				previewBitmap = new WriteableBitmap(currentTask.DestinationWidth, currentTask.DestinationHeight, 300d, 300d, PixelFormats.Bgr24, null);

			// PreviewBitmap has no setter, so its change is announced here by hand.
			OnPropertiesChanged(new[] { "PreviewBitmap", "AreRibbonTabsModal" });
		}

		private void EnqueueTask(ConversionTask task)
		{
			task.StatusUpdated += EnqueuedTask_StatusUpdated;
			queue.Add(task);
			OnQueueUpdated();
		}

		private void StartNextTaskFromQueue()
		{
			// Precondition: the queue is not empty; AfterConvert checks EnqueuedCount before
			// calling.
			ConversionTask task = queue[0];
			queue.RemoveAt(0);
			OnQueueUpdated();
			StartTask(task);
		}

		/// <summary>
		/// Reacts only when a waiting task leaves Enqueued; unsubscribing first keeps later status
		/// changes from removing it again.
		/// </summary>
		private void EnqueuedTask_StatusUpdated(object sender, EventArgs e)
		{
			var task = (ConversionTask)sender;
			if (task.Status != TaskStatus.Enqueued)
			{
				task.StatusUpdated -= EnqueuedTask_StatusUpdated;
				queue.Remove(task);
				OnQueueUpdated();
			}
		}

		private void ClearQueue()
		{
			// Disposes a snapshot so any status handlers that remove tasks from the queue do not
			// change the list being walked.
			ApplicationHelpers.DisposeAll(queue.ToArray());
			queue.Clear();
			OnQueueUpdated();
		}

		private void OnQueueUpdated()
		{
			OnPropertyChanged("EnqueuedCount");
			clearQueueCommand.InvalidateCanExecute();
		}

		/// <summary>
		/// Status updates may arrive off the UI thread, so the preview work is posted to the main
		/// thread.
		/// </summary>
		private void CurrentItem_StatusUpdated(object sender, EventArgs e)
		{
			ViewModelHelper.BeginInvokeOnMainThread(UpdateProgress);
		}

		private void AfterConvert()
		{
			// Runs before CurrentConversion is cleared, since unregistering checks IsConverting.
			UnregisterMainProgressProvider();

			ConversionTitle = String.Empty;
			CurrentConversion = null;
			currentTask = null;
			previewBitmap = null;
			OnPropertiesChanged(new[] { "PreviewBitmap", "AreRibbonTabsModal" });

			// After an exit request the queue is dropped, not started; resetting file operations lets the
			// deferred exit continue.
			if (needToExitFromApplication)
			{
				ClearQueue();
				ServiceLocator.GetRequiredService<IFileOperations>().Reset();
				needToExitFromApplication = false;
				return;
			}

			if (EnqueuedCount > 0)
			{
				StartNextTaskFromQueue();
				return;
			}

			// With nothing left to convert, the panel is collapsed only if this module is the
			// active one.
			if (IsActive)
				ServiceLocator.GetService<IToggleHandler>()?.Collapse();
		}

		private void UpdateProgress()
		{
			// A task whose Prepare failed has no preview bitmap.
			if (!IsConverting || previewBitmap == null)
				return;

			// Throttles previews to one per 0.1 s of task time: at Elapsed 1.23 s the next frame
			// is drawn at or after 1.33 s, and updates in between are ignored.
			if (currentTask.Elapsed >= nextPreviewMoment)
			{
				nextPreviewMoment = currentTask.Elapsed.Add(TimeSpan.FromSeconds(0.1));

				// The back buffer may only be written while locked; the whole frame is marked
				// dirty so WPF redraws all of it.
				previewBitmap.Lock();
				currentTask.GetPreviewFrame(previewBitmap.BackBuffer, previewBitmap.BackBufferStride);
				previewBitmap.AddDirtyRect(new Int32Rect(0, 0, previewBitmap.PixelWidth, previewBitmap.PixelHeight));
				previewBitmap.Unlock();
			}
		}

		/// <summary>
		/// Called on start and on activation or resume, so progress is shown only while a
		/// conversion exists and the module is visible.
		/// </summary>
		private void RegisterMainProgressProvider()
		{
			if (IsConverting)
				ServiceLocator.GetService<IDialogService>()?.AttachProgress(CurrentConversion);
		}

		private void UnregisterMainProgressProvider()
		{
			if (IsConverting)
				ServiceLocator.GetService<IDialogService>()?.DetachProgress(CurrentConversion);
		}

		#region [ Обработка закрытия ]

		private void OnAppExiting(ExitingEventArgs args)
		{
			// Nothing running or queued: the exit proceeds untouched.
			if (!IsConverting && (EnqueuedCount == 0))
				return;

			// The exit is held back here whenever work remains.
			args.Cancel = true;

			var dialogService = ServiceLocator.GetService<IDialogService>();
			if (dialogService != null)
			{
				Window mainWindow = ServiceLocator.GetService<IAppHost>()?.GetMainWindow();

				var tdo = new TaskDialogOptions
				{
					Title = Strings.STITLE_Confirmation,
					Owner = mainWindow,
					MainInstruction = Strings.PromptStopConverting,
					MainIcon = VistaTaskDialogIcon.Warning,
					CommandButtons = new[] { Strings.BTN_StopAndExit, Strings.BTN_WaitAndExit },
					DefaultButtonIndex = 1,
					AllowDialogCancellation = true
				};
				TaskDialogResult result = dialogService.ShowTaskDialog(tdo);
				// Button 0 (stop) falls through to cancelling; button 1 (wait) lets the current
				// task finish; any other result, such as closing the dialog, returns without the
				// flag, so the exit stays cancelled.
				if (result.CommandButtonResult != 0)
				{
					if (result.CommandButtonResult == 1)
						needToExitFromApplication = true;
					return;
				}
			}

			// Without a dialog service the conversion is stopped and the exit goes ahead without
			// asking.
			needToExitFromApplication = true;
			Cancel();
		}
		#endregion

		#region [ ModuleViewModelBase Overrides ]

		protected override void OnActivating()
		{
			base.OnActivating();
			RegisterMainProgressProvider();
		}

		protected override void OnDeactivating(CancelEventArgs args)
		{
			UnregisterMainProgressProvider();
			base.OnDeactivating(args);
		}

		protected override void OnSuspending()
		{
			UnregisterMainProgressProvider();
			base.OnSuspending();
		}

		protected override void OnResuming()
		{
			base.OnResuming();
			RegisterMainProgressProvider();
		}
		#endregion
	}
}
