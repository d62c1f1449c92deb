/*
 * Copies selected frames and a frame range from an input file to an output file in a background
 * evaluation task, and shows that task through the bindable PartialCopyTask property. Status
 * changes from the task are passed to the UI dispatcher. There the completed or failed branch
 * marks a file read-only and sets PartialCopyTask back to null. A separate finished handler
 * publishes a file event on the event bus when one is registered.
 */
using System;
using System.Collections.Generic;
using cytaRia;
using cymeRo.Core.Tasks;
using cymeRo.ViewModel;
using zensaNix;

namespace cymeRo.Player.ViewModel {
	class EditViewModel : ViewModelBase {
		static readonly TraceWriter trace = new TraceWriter(typeof(EditViewModel));

		readonly TaskSlot runner = new TaskSlot();
		TaskViewModel partialCopyTask;

		public EditViewModel() {
		}

		public void RunPartialCopy(string inputFileName, IEnumerable<BackgroundEvaluationTask.StageFrame> itemsToCopy, FrameRange videoIntervalToCopy, string outputFileName) {
			var task = new BackgroundEvaluationTask();
			task.SetDisplayName(inputFileName);
			// The description carries the output file name, which OnPartialCopyCompleted reads
			// back to find the file to mark read-only.
			task.SetDescription(outputFileName);
			task.SetFrames(itemsToCopy);
			task.SetFrameRange(videoIntervalToCopy);
			var fileTask = task;
			fileTask.AddStatusChangedHandler(PartialCopyTask_StatusUpdated);
			fileTask.AddFinishedHandler(PartialCopyTask_DeletingInputFile);
			// Assigned before StartTask because the status handler reads the status through
			// PartialCopyTask.Task rather than through the sender.
			PartialCopyTask = new TaskViewModel(fileTask);
			runner.StartTask(fileTask);
			trace.Information("Partial export from file {0} to file {1} started.", inputFileName, outputFileName);
		}

		public TaskViewModel PartialCopyTask {
			get {
				return this.partialCopyTask;
			}
			private set {
				this.SetPropertyValue(value, ref partialCopyTask);
			}
		}

		void PartialCopyTask_StatusUpdated(object sender, EventArgs e) {
			var task = (BackgroundEvaluationTask)sender;
			var uiScheduler = ServiceLocator.GetRequiredService<IAppHost>();
			// Only the two terminal states are handled. In both, the handler is detached first so
			// that a later status change is not acted on twice.
			switch (PartialCopyTask.Task.Status) {
				case TaskStatus.Completed:
					task.RemoveStatusChangedHandler(this.PartialCopyTask_StatusUpdated);
					// Process asynchronously to ensure the operation handle is already disposed.
					uiScheduler.GetDispatcher().BeginInvoke(new Action(OnPartialCopyCompleted));
					break;

				case TaskStatus.Error:
					task.RemoveStatusChangedHandler(this.PartialCopyTask_StatusUpdated);
					uiScheduler.GetDispatcher().BeginInvoke(new Action(OnPartialCopyFailed));
					break;
			}
		}

		void OnPartialCopyCompleted() {
			trace.Information("Partial export completed.");
			// GetDescription returns the output file name that RunPartialCopy stored.
			ServiceLocator.GetRequiredService<IFileOperations>().SetReadOnly(PartialCopyTask.Task.GetDescription(), true);
			PartialCopyTask = null;
		}

		void OnPartialCopyFailed() {
			trace.Warning("Partial export failed: {0}", PartialCopyTask.Task.ErrorMessage);
			ViewModelHelper.SafeShowError("Partial export failed.", PartialCopyTask.Task.ErrorMessage);
			ServiceLocator.GetRequiredService<IFileOperations>().SetReadOnly(PartialCopyTask.Task.GetName(), true);
			PartialCopyTask = null;
		}

		void PartialCopyTask_DeletingInputFile(object sender, EventArgs e) {
			var eventBus = ServiceLocator.GetService<EventBus>();
			// GetService is checked for null here, so without a registered EventBus the finished
			// event is simply ignored.
			if (eventBus != null) {
				var task = (IBackgroundTask)sender;
				eventBus.Publish(new FileEventArgs(task.GetName()));
			}
		}
	}
}
