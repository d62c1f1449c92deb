/*
 * Lets the user pick a video codec and compression quality, restores those choices from a per-user
 * registry value, and runs an export task with them. RunTask builds the task through
 * CurrentModeServices, starts it and wraps it in a TaskViewModel. Completed or Error status
 * changes are moved to the UI dispatcher, where the output folder is opened or an error is shown
 * unless SilentUI is set. Both paths end in OnTaskFinished, which raises TaskFinished with the
 * finished task before clearing Task. StoreSettings writes the same "codec,quality" text that
 * RestoreSettings parses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using cytaRia;
using cymeRo.Core.Tasks;
using cymeRo.Core.Player.Export;
using cymeRo.ViewModel;
using zensaNix;
using SharpAvi;
using SharpAvi.Codecs;
using System.Globalization;
using System.Reflection;

namespace cymeRo.Player.ViewModel {
	class ExportViewModel : ViewModelBase {
		#region Static members

		static readonly TraceWriter trace = new TraceWriter(typeof(ExportViewModel));
		const string REGISTRY_VALUE_NAME = "Export";

		#endregion

		#region Members

		/// <summary>
		/// Built once in the constructor, in this order: Uncompressed RGB, Motion JPEG, then
		/// whatever MPEG-4 VCM codecs are found.
		/// </summary>
		readonly CodecInfo[] availableCodecs;
		FourCC selectedCodec;
		/// <summary>
		/// Default used until RestoreSettings finds a stored value.
		/// </summary>
		int compressionQuality = 70;

		readonly TaskSlot taskRunner = new TaskSlot();

		IDisposable taskResources;
		event EventHandler<TaskHolder> EventTaskFinished;
		TaskViewModel taskViewModel;

		#endregion

		#region Constructor

		public ExportViewModel() {
			availableCodecs = GetAvailableCodecs();
			// The list always has at least two entries. With five codecs the index is Min(4, 2) =
			// 2, the first MPEG-4 codec; with only the two built-in ones it is Min(1, 2) = 1,
			// Motion JPEG.
			SelectedCodec = AvailableCodecs[Math.Min(AvailableCodecs.Length - 1, 2)].Codec;
			RestoreSettings();
		}

		#endregion

		#region Properties

		public CodecInfo[] AvailableCodecs {
			get { return this.availableCodecs; }
		}

		public FourCC SelectedCodec {
			get {
				return this.selectedCodec;
			}
			set {
				// CodecSupportsQuality is derived from selectedCodec, so its name is passed along
				// with the property's own.
				this.SetPropertyValue(value, ref selectedCodec, nameof(CodecSupportsQuality), nameof(this.SelectedCodec));
			}
		}

		public bool CodecSupportsQuality {
			get {
				// Every codec except uncompressed RGB takes a quality setting.
				return this.selectedCodec != CodecIds.Uncompressed;
			}
		}

		public int CompressionQuality {
			get {
				return this.compressionQuality;
			}
			set {
				this.SetPropertyValue(value, ref compressionQuality);
			}
		}

		#endregion

		#region Helper methods

		static CodecInfo[] GetAvailableCodecs() {
			var result = new List<CodecInfo> {
				new CodecInfo(CodecIds.Uncompressed, "Uncompressed RGB"),
				new CodecInfo(CodecIds.MotionJpeg, "Motion JPEG"),
			};

			var codecs = Mpeg4VcmVideoEncoder.GetAvailableCodecs().AsEnumerable();
			if (!Environment.Is64BitProcess) {
				codecs = codecs.Where(ci => ci.Codec != CodecIds.Xvid); // Xvid doesn't work in 32-bit
			}

			result.AddRange(codecs);

			return result.ToArray();
		}

		// We don't want to use .NET settings due to problems with roaming profiles support
		// http://stackoverflow.com/questions/4945044/c-sharp-application-settings-problematic-roaming-folder
		void RestoreSettings() {
			// A null result means nothing has been stored yet, so the constructor defaults stay.
			string settingsString = RegistryHelper.RestoreStringValue(REGISTRY_VALUE_NAME, null);
			if (settingsString == null)
				return;

			// Splitting into at most two parts gives "codec,quality" as two strings; a value
			// without a comma yields only the codec part.
			string[] settingStrings = settingsString.Split(new[] { ',' }, 2);
			if (settingStrings.Length > 0) {
				uint codec;
				if (uint.TryParse(settingStrings[0], NumberStyles.Any, CultureInfo.InvariantCulture, out codec)) {
					// A stored codec that is no longer offered is ignored, for example Xvid saved
					// in a 64-bit process but filtered out in a 32-bit one.
					if (AvailableCodecs.Any(ci => (uint)ci.Codec == codec)) {
						SelectedCodec = (FourCC)codec;
					}
				}
			}

			if (settingStrings.Length > 1) {
				int compressionQuality;
				if (int.TryParse(settingStrings[1], NumberStyles.Any, CultureInfo.InvariantCulture, out compressionQuality)) {
					// Clamped into 1..100, so 0 becomes 1 and 150 becomes 100.
					CompressionQuality = Math.Min(Math.Max(compressionQuality, 1), 100);
				}
			}
		}

		void StoreSettings() {
			// The FourCC is written as its unsigned integer value, followed by the quality, for
			// example "<codec>,70".
			string settingsString = string.Format(CultureInfo.InvariantCulture, "{0},{1}", (uint)SelectedCodec, CompressionQuality);
			RegistryHelper.StoreValueForCurrentUser(REGISTRY_VALUE_NAME, settingsString);
		}

		#endregion

		#region Public interface

		public TaskViewModel Task {
			get {
				return this.taskViewModel;
			}
			private set {
				this.SetPropertyValue(value, ref taskViewModel);
			}
		}

		/// <summary>
		/// Handlers are kept in the private EventTaskFinished field, which OnTaskFinished invokes.
		/// </summary>
		public event EventHandler<TaskHolder> TaskFinished {
			add { EventTaskFinished += value; }
			remove { EventTaskFinished -= value; }
		}

		public void RunTask(string inputFileName, OptionalGrid videoLayout, int[] selectedDepthCameraIndices, FrameRange videoInterval, string outputFileName, ExportFormat exportFormat, bool silentUI = false) {
			// The codec and quality chosen here go with the task (the export refuses a quality of 0).
			var task = CurrentModeServices.CreateExportTask(inputFileName, videoLayout, selectedDepthCameraIndices, videoInterval, outputFileName, exportFormat, SelectedCodec, CompressionQuality);
			task.AddStatusChangedHandler(Task_StatusUpdated);
			taskRunner.StartTask(task);
			Task = new TaskViewModel(task) { SilentUI = silentUI };
		}

		void Task_StatusUpdated(object sender, EventArgs e) {
			var task = (IBackgroundTask)sender;
			// Statuses other than Completed and Error are ignored.
			if (task.Status == TaskStatus.Completed || task.Status == TaskStatus.Error) {
			var uiScheduler = ServiceLocator.GetRequiredService<IAppHost>();
				switch (task.Status) {
					case TaskStatus.Completed:
						// Process asynchronously to ensure the operation handle is already disposed.
						uiScheduler.GetDispatcher().BeginInvoke(new Action(OnTaskCompleted));
						break;

					case TaskStatus.Error:
						// The error message is read now, on the task's thread, and passed to
						// OnTaskError as an argument.
						uiScheduler.GetDispatcher().BeginInvoke(new Action<string>(OnTaskError), task.ErrorMessage);
						break;
				}
			}
		}

		void OnTaskCompleted() {
			trace.Information("Export completed.");
			// SilentUI suppresses opening the output folder, and the error dialog in OnTaskError.
			if (!Task.SilentUI) {
				Task.OpenOutputFolderCommand.Execute(null);
			}
			OnTaskFinished();
		}

		void OnTaskError(string errorMessage) {
			trace.Warning("Export failed: {0}", errorMessage);
			if (!Task.SilentUI) {
				ViewModelHelper.SafeShowError("Export", errorMessage);
			}
			OnTaskFinished();
		}

		void OnTaskFinished() {
			DisposableHelper.SafeDisposeAndClear(ref taskResources);
			// Copying to a local first means a handler removed between the null check and the call
			// cannot cause a null invocation.
			var callback = EventTaskFinished;
			if (callback != null) {
				// Raised before Task is cleared so that subscribers receive the finished task.
				callback(this, new TaskHolder(Task.Task));
			}
			Task = null;
		}

		#endregion
  }
}
