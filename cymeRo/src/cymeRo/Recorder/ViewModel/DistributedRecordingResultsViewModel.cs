/*
 * Collects the results of a recording spread over the local machine and remote nodes, copies each
 * remote node's video file to a local path, merges all node files into one output video, and
 * exposes progress, errors and commands to a view. The constructor builds one NodeViewModel per
 * node, with the local node first, and listens to their property changes. Init then either starts
 * RunAsync or, when an error message was passed in, only enables the manual run command. RunAsync
 * runs transfer, merge and record loading in sequence under one CancellationTokenSource, which
 * TryCancel and Dispose can cancel, while runCompleted marks when a run has ended. Each node
 * drives a FileTransferClient whose callbacks are marshalled to the main thread before they touch
 * properties, and its size changes feed the aggregate DownloadProgress and RemainingDownloadTime.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using cytaRia;
using zalleLixMath;
using cymeRo.Base.Statistics;
using cymeRo.Records.ViewModel;
using cymeRo.Recorder.Bundles;
using cymeRo.ViewModel;
using zensaNix;

namespace cymeRo.Recorder.ViewModel
{
	/// <summary>
	/// Acts as the recording-results view model and also as the progress source handed to the
	/// dialog service while files download.
	/// </summary>
	internal class DistributedRecordingResultsViewModel : ViewModelBase, IRecordingResults, IProgressReporter
	{
		/// <summary>
		/// Reset at the start of each run and set in RunAsync's finally block; Dispose waits on it
		/// after cancelling so the nodes are disposed only once the running pipeline has finished
		/// with them.
		/// </summary>
		private readonly ManualResetEvent runCompleted = new ManualResetEvent(initialState: false);

		private static readonly TraceWriter trace = new TraceWriter(typeof(DistributedRecordingResultsViewModel));

		/// <summary>
		/// Index 0 is the local node. The array is built once with ToArray because GenerateNodes is
		/// a lazy iterator: re-enumerating it would create new nodes that were never subscribed,
		/// transferred or disposed.
		/// </summary>
		private readonly NodeViewModel[] nodes;

		private bool isDisposed;

		private bool isVideoReady;

		private readonly VideoMergerViewModel merger = new VideoMergerViewModel();

		private readonly string videoFileName;

		private bool isError;

		private string errorMessage;

		private bool canRunManually;

		private readonly DelegateCommand runCommand;

		/// <summary>
		/// Non-null only while RunAsync is inside its using block; TryCancel and Dispose test for
		/// null to know whether a run is in progress.
		/// </summary>
		private CancellationTokenSource cancellation;

		private bool isDownloading;

		private double downloadProgress;

		/// <summary>
		/// Backing delegate for the explicitly implemented IProgressReporter.ProgressChanged,
		/// raised only when IsDownloading or DownloadProgress actually changes value.
		/// </summary>
		private EventHandler progressChangedImpl;

		private string remainingDownloadTime;

		private RecordViewModel record;

		private DelegateCommand deleteNodeRecordsCommand;

		/// <summary>
		/// Makes node-record deletion one-shot: once set, CanDeleteNodeRecords stays false.
		/// </summary>
		private bool nodeRecordsDeleted;

		/// <summary>
		/// A non-empty errorMessage sets IsError through the ErrorMessage setter, and Init checks
		/// that flag to decide whether to start automatically.
		/// </summary>
		public DistributedRecordingResultsViewModel(RecordingSession session, string errorMessage)
		{
			videoFileName = session.GetOutputPath();
			ErrorMessage = errorMessage;
			nodes = GenerateNodes(session).ToArray();
			foreach (NodeViewModel node in nodes)
			{
				node.PropertyChanged += node_PropertyChanged;
			}
			runCommand = new DelegateCommand(RunAsync, () => CanRunManually);
			deleteNodeRecordsCommand = new DelegateCommand(DeleteNodeRecords, CanDeleteNodeRecords);
		}

		public IEnumerable<NodeViewModel> Nodes => nodes;

		/// <summary>
		/// With an initial error, the automatic run is skipped and the user must start it through
		/// RunCommand. With no error and autoDownloadAndMerge false, nothing starts and
		/// CanRunManually stays false.
		/// </summary>
		public void Init(bool autoDownloadAndMerge = true)
		{
			if (IsError)
			{
				CanRunManually = true;
			}
			else if (autoDownloadAndMerge)
			{
				RunAsync();
			}
		}

		public bool IsDisposed
		{
			get
			{
				return isDisposed;
			}
			private set
			{
				SetPropertyValue(value, ref isDisposed, "IsDisposed");
			}
		}

		/// <summary>
		/// IsDisposed is set first, so a second call does nothing. The wait on runCompleted runs on
		/// a pool thread, so the caller gets control back at the await, and node disposal completes
		/// afterwards.
		/// </summary>
		public async void Dispose()
		{
			if (!IsDisposed)
			{
				IsDisposed = true;
				if (cancellation != null)
				{
					cancellation.Cancel();
					await Task.Run(() => runCompleted.WaitOne());
				}
				ApplicationHelpers.DisposeAll(nodes);
				ApplicationHelpers.DisposeAll(new IDisposable[1]
				{
					cancellation
				});
			}
		}

		/// <summary>
		/// Camera indices continue across nodes. For example, local statistics with 2 model names
		/// get screen names for indices 0 and 1, and a following remote node with 3 names gets 2, 3
		/// and 4. A node without statistics gets empty statistics and uses no indices.
		/// </summary>
		private static IEnumerable<NodeViewModel> GenerateNodes(RecordingSession session)
		{
			int cameraIndex = 0;
			string[] sourceNames = null;
			VideoRecordStatisticsViewModel statistics;
			if (session.GetLastRecordingArgs().Statistics == null)
			{
				statistics = VideoRecordStatisticsViewModel.CreateEmpty(session.VideoMode);
			}
			else
			{
				sourceNames = FormatVideoSourceNames(session.GetLastRecordingArgs().Statistics, cameraIndex);
				cameraIndex += sourceNames.Length;
				statistics = VideoRecordStatisticsViewModel.FromStatistics(session.GetLastRecordingArgs().Statistics, sourceNames, session.VideoMode);
			}
			NodeViewModel localNode = NodeViewModel.CreateLocal(statistics, session.GetLastRecordingArgs().FileName, session.GetLastRecordingArgs().GetException());
			// The local node starts out selected; remote nodes start unselected.
			localNode.IsSelected = true;
			yield return localNode;
			foreach (RecordingSession.SlaveRecordingResult2 result in session.GetResults())
			{
				if (result.Statistics == null)
				{
					statistics = VideoRecordStatisticsViewModel.CreateEmpty(session.VideoMode);
				}
				else
				{
					sourceNames = FormatVideoSourceNames(result.Statistics, cameraIndex);
					cameraIndex += sourceNames.Length;
					statistics = VideoRecordStatisticsViewModel.FromStatistics(result.Statistics, sourceNames, session.VideoMode);
				}
				yield return NodeViewModel.CreateRemote(result.GetSlave(), statistics, result.GetTargetPath(), result.GetSourceFileName(), result.GetError());
			}
		}

		/// <summary>
		/// Produces one screen name per entry of ModelNames, numbered from startCameraIndex upward
		/// in list order.
		/// </summary>
		private static string[] FormatVideoSourceNames(VideoRecordStatistics statistics, int startCameraIndex)
		{
			return statistics.ModelNames.Select((string mn, int i) => VideoSourceBundle.FormatScreenName(mn, startCameraIndex + i)).ToArray();
		}

		public bool IsVideoReady
		{
			get
			{
				return isVideoReady;
			}
			private set
			{
				SetPropertyValue(value, ref isVideoReady, "IsVideoReady");
				// IsVideoReady is part of CanDeleteNodeRecords, so the delete command is told to
				// re-query its state.
				deleteNodeRecordsCommand.InvalidateCanExecute();
			}
		}

		public string VideoFileName => videoFileName;

		public bool IsError
		{
			get
			{
				return isError;
			}
			private set
			{
				SetPropertyValue(value, ref isError, "IsError");
			}
		}

		public string ErrorMessage
		{
			get
			{
				return errorMessage;
			}
			private set
			{
				// IsError is recomputed only when the message really changes; null and the empty
				// string both count as no error.
				if (SetPropertyValue(value, ref errorMessage, "ErrorMessage"))
				{
					IsError = !string.IsNullOrEmpty(errorMessage);
				}
			}
		}

		public bool CanRunManually
		{
			get
			{
				return canRunManually;
			}
			private set
			{
				if (SetPropertyValue(value, ref canRunManually, "CanRunManually"))
				{
					runCommand.InvalidateCanExecute();
				}
			}
		}

		public ICommand RunCommand => runCommand;

		/// <summary>
		/// Steps run strictly in order: transfer all node files, merge only if not cancelled, then
		/// load the merged record, publish it on the event bus and set IsVideoReady. An
		/// ApplicationException at any step becomes ErrorMessage; other exceptions are not caught
		/// here.
		/// </summary>
		private async void RunAsync()
		{
			IDialogService dialogService = ServiceLocator.GetService<IDialogService>();
			CanRunManually = false;
			// ErrorMessage is cleared, which also clears IsError, so a retry that fails with the
			// same message raises ErrorMessage again and sets IsError back to true.
			ErrorMessage = null;
			// The using block disposes the token source when the run ends; the field is cleared
			// afterwards so later TryCancel and Dispose calls see no active run.
			using (cancellation = new CancellationTokenSource())
			{
				runCompleted.Reset();
				try
				{
					try
					{
						// Progress is attached to the dialog only while files are being
						// transferred, and the finally block detaches it even when the transfer
						// throws.
						dialogService?.AttachProgress(this);
						try
						{
							await TransferFilesFromNodesAsync();
						}
						finally
						{
							dialogService?.DetachProgress(this);
						}
						if (!cancellation.IsCancellationRequested)
						{
							await MergeVideoAsync();
							if (!cancellation.IsCancellationRequested)
							{
								Record = new RecordViewModel(VideoFileName, false);
								await Record.UpdateFromFileAsync();
								ServiceLocator.GetService<EventBus>()?.Publish(new RecordEventArgs(Record));
								IsVideoReady = true;
							}
						}
					}
					catch (ApplicationException ex)
					{
						ErrorMessage = ex.Message;
					}
				}
				finally
				{
					// Set on every exit path, including exceptions, so a waiting Dispose is always
					// released.
					runCompleted.Set();
				}
			}
			cancellation = null;
		}

		/// <summary>
		/// Asks for confirmation only while downloading or merging, and otherwise returns true
		/// without asking. It cancels only when the user agrees and a run is active. The result
		/// tells the caller whether it may close.
		/// </summary>
		public bool TryCancel()
		{
			bool mayClose = true;
			if (IsDownloading)
			{
				mayClose = ViewModelHelper.SafeAskConfirmation(LocalizedStrings3.LocalizedText073(), LocalizedStrings3.LocalizedText016(), true);
			}
			else if (Merger.IsRunning)
			{
				mayClose = ViewModelHelper.SafeAskConfirmation(LocalizedStrings3.LocalizedText073(), LocalizedStrings3.LocalizedText017(), true);
			}
			if (mayClose && cancellation != null)
			{
				cancellation.Cancel();
			}
			return mayClose;
		}

		public bool IsDownloading
		{
			get
			{
				return isDownloading;
			}
			private set
			{
				if (SetPropertyValue(value, ref isDownloading, "IsDownloading"))
				{
					progressChangedImpl?.Invoke(this, EventArgs.Empty);
				}
			}
		}

		public double DownloadProgress
		{
			get
			{
				return downloadProgress;
			}
			private set
			{
				if (SetPropertyValue(value, ref downloadProgress, "DownloadProgress"))
				{
					progressChangedImpl?.Invoke(this, EventArgs.Empty);
				}
			}
		}

		/// <summary>
		/// Returns null whenever no download is in progress, so the reporter offers no numeric
		/// value during merging or idle time.
		/// </summary>
		double? IProgressReporter.Progress
		{
			get
			{
				if (IsDownloading)
				{
					return DownloadProgress;
				}
				return null;
			}
		}

		event EventHandler IProgressReporter.ProgressChanged
		{
			add
			{
				progressChangedImpl += value;
			}
			remove
			{
				progressChangedImpl -= value;
			}
		}

		public string RemainingDownloadTime
		{
			get
			{
				return remainingDownloadTime;
			}
			private set
			{
				SetPropertyValue(value, ref remainingDownloadTime, "RemainingDownloadTime");
			}
		}

		/// <summary>
		/// Starts every node's transfer at once, including the local node, whose task simply marks
		/// its existing file ready.
		/// </summary>
		private async Task TransferFilesFromNodesAsync()
		{
			IsDownloading = true;
			DownloadProgress = 0.0;
			try
			{
				List<Task> tasks = new List<Task>();
				foreach (NodeViewModel node in Nodes)
				{
					tasks.Add(node.TransferAsync(cancellation.Token));
				}
				try
				{
					await Task.WhenAll(tasks);
				}
				catch (AggregateException ex)
				{
					// An AggregateException whose inner exceptions are all ApplicationException is
					// replaced by one localized ApplicationException; any other AggregateException
					// is logged and rethrown unchanged.
					if (ex.InnerExceptions.All((Exception ie) => ie is ApplicationException))
					{
						throw new ApplicationException(LocalizedStrings3.LocalizedText030());
					}
					trace.Warning("Transfer canceled.");
					throw;
				}
				// After all tasks end, any node without a ready file fails the run. A remote node
				// with an empty remote file name is one example: TransferAsync returns early and
				// never marks it ready.
				if (Nodes.Any((NodeViewModel n) => !n.IsVideoFileReady))
				{
					throw new ApplicationException(LocalizedStrings3.LocalizedText030());
				}
				DownloadProgress = 1.0;
				tasks.Clear();
				// Remote copies are deleted only after every node has a ready local file.
				// DeleteRemoteFileAsync catches its own exceptions, so failures here are only
				// logged and do not fail the run.
				foreach (NodeViewModel remoteNode in Nodes.Where((NodeViewModel n) => n.IsRemote))
				{
					tasks.Add(remoteNode.DeleteRemoteFileAsync());
				}
				await Task.WhenAll(tasks);
				tasks = null;
			}
			finally
			{
				// Clearing IsDownloading in finally also raises ProgressChanged, so the attached
				// progress display sees the download end.
				IsDownloading = false;
			}
		}

		private void node_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// Reacts only to the change notification whose name is loaded with the same resource
			// id that the TransferredSize setter uses.
			if (e.PropertyName == EncryptedResourceLoader.GetString(382277329))
			{
				UpdateDownloadProgress();
			}
		}

		/// <summary>
		/// Only remote nodes count. For example, A at 40 of 100 bytes and B at 10 of 100 gives
		/// 50/200 = 0.25. A rate exists only when every remote node is warmed up: rates 5 and 15
		/// with 150 bytes left give 7.5 s, floored to 7 s before rounding. Otherwise a localized
		/// placeholder is shown.
		/// </summary>
		private void UpdateDownloadProgress()
		{
			IEnumerable<NodeViewModel> remoteNodes = Nodes.Where((NodeViewModel n) => n.IsRemote);
			double transferredSize = remoteNodes.Sum((NodeViewModel n) => n.TransferredSize);
			DownloadProgress = transferredSize / remoteNodes.Sum((NodeViewModel n) => n.TotalSize);
			double? transferRate = null;
			if (!remoteNodes.Any((NodeViewModel n) => !n.TransferRate.HasValue))
			{
				transferRate = remoteNodes.Sum((NodeViewModel n) => n.TransferRate.Value);
			}
			double? remainingSeconds = null;
			if (transferRate.HasValue && transferRate.Value != 0.0)
			{
				double remainingSize = remoteNodes.Sum((NodeViewModel n) => n.RemainingSize);
				remainingSeconds = remainingSize / transferRate.Value;
			}
			RemainingDownloadTime = remainingSeconds.HasValue ? Formatter.RoundTimeSpan(TimeSpan.FromSeconds(Math.Floor(remainingSeconds.Value))) : LocalizedStrings3.LocalizedText035();
		}

		public VideoMergerViewModel Merger => merger;

		/// <summary>
		/// Merge inputs follow node order, local first, and use each node's Record, which
		/// TransferAsync creates only for a ready file; TransferFilesFromNodesAsync has already
		/// failed if any node was not ready.
		/// </summary>
		private Task MergeVideoAsync()
		{
			return merger.RunAsync(Nodes.Select((NodeViewModel n) => n.Record.FileName).ToArray(), VideoFileName, cancellation.Token);
		}

		public RecordViewModel Record
		{
			get
			{
				return record;
			}
			private set
			{
				SetPropertyValue(value, ref record, "Record");
			}
		}

		public ICommand DeleteNodeRecordsCommand => deleteNodeRecordsCommand;

		private bool CanDeleteNodeRecords()
		{
			if (IsVideoReady)
			{
				return !nodeRecordsDeleted;
			}
			return false;
		}

		/// <summary>
		/// The guard is repeated because the method can run without the command checking first. It
		/// deletes the local files of every node, including the local recording node.
		/// </summary>
		private void DeleteNodeRecords()
		{
			if (!CanDeleteNodeRecords())
			{
				return;
			}
			NodeViewModel[] allNodes = nodes;
			foreach (NodeViewModel nodeViewModel in allNodes)
			{
				nodeViewModel.DeleteLocalFile();
			}
			nodeRecordsDeleted = true;
			deleteNodeRecordsCommand.InvalidateCanExecute();
		}

		/// <summary>
		/// Represents one node of the recording. It is remote when a slave connection is present;
		/// the local node's file is already on disk and needs no transfer.
		/// </summary>
		public sealed class NodeViewModel : ViewModelBase, IDisposable
		{
			private readonly string localFileName;

			private readonly string remoteFileName;

			private readonly SlaveConnection slave;

			private readonly string name;

			private readonly VideoRecordStatisticsViewModel statistics;

			private bool isSelected;

			private RecordViewModel record;

			private bool isFileReady;

			private bool isError;

			private string errorMessage;

			private FileTransferClient transfer;

			private DateTime transferStart;

			private bool isTransferring;

			private long totalSize;

			private long transferredSize;

			private double transferProgress;

			/// <summary>
			/// Set on the main thread by transfer_Complete after the node's state is updated;
			/// TransferAsync blocks a worker thread on it.
			/// </summary>
			private readonly ManualResetEvent transferCompletedEvent = new ManualResetEvent(initialState: false);

			/// <summary>
			/// Turns samples of cumulative bytes and elapsed seconds into the smoothed
			/// TransferRate, which is reported only once IsWarmedUp is true.
			/// </summary>
			private readonly SmoothVelocityCalculator transferRate = new SmoothVelocityCalculator(0.1, 50, 20);

			private NodeViewModel(string name, VideoRecordStatisticsViewModel statistics, string localFileName, string remoteFileName = null, SlaveConnection slave = null)
			{
				this.name = name;
				this.statistics = statistics;
				this.localFileName = localFileName;
				this.remoteFileName = remoteFileName;
				this.slave = slave;
				isFileReady = false;
				transferProgress = 0.0;
			}

			public static NodeViewModel CreateLocal(VideoRecordStatisticsViewModel statistics, string localFileName, Exception error = null)
			{
				NodeViewModel node = new NodeViewModel(EncryptedResourceLoader.GetString(382277420), statistics, localFileName);
				SetError(node, error);
				return node;
			}

			public static NodeViewModel CreateRemote(SlaveConnection slave, VideoRecordStatisticsViewModel statistics, string localFileName, string remoteFileName, Exception error = null)
			{
				NodeViewModel node = new NodeViewModel(slave.GetSlaveInfo().HostName, statistics, localFileName, remoteFileName, slave);
				SetError(node, error);
				return node;
			}

			/// <summary>
			/// An ApplicationException's message is shown as it is, any other exception is replaced
			/// by a fixed resource string, and null leaves the node without an error.
			/// </summary>
			private static void SetError(NodeViewModel node, Exception error)
			{
				if (error is ApplicationException applicationException)
				{
					node.ErrorMessage = applicationException.Message;
				}
				else if (error != null)
				{
					node.ErrorMessage = EncryptedResourceLoader.GetString(382277438);
				}
			}

			/// <summary>
			/// The transfer handlers are removed before the client is disposed, so the node stops
			/// receiving its callbacks.
			/// </summary>
			public void Dispose()
			{
				if (transfer != null)
				{
					transfer.RemoveProgressListener(transfer_Progress);
					transfer.RemoveCompletedListener(transfer_Complete);
				}
				ApplicationHelpers.DisposeAll(new IDisposable[1]
				{
					transfer
				});
			}

			public bool IsRemote => slave != null;

			public string Name => name.ToUpper();

			public VideoRecordStatisticsViewModel Statistics => statistics;

			public bool IsSelected
			{
				get
				{
					return isSelected;
				}
				set
				{
					SetPropertyValue(value, ref isSelected, EncryptedResourceLoader.GetString(382312394));
				}
			}

			public RecordViewModel Record
			{
				get
				{
					return record;
				}
				private set
				{
					SetPropertyValue(value, ref record, "Record");
				}
			}

			/// <summary>
			/// Tells whether the node has anything to show yet: a ready file, an error, or a
			/// transfer in progress.
			/// </summary>
			public bool HasCurrentInfo
			{
				get
				{
					if (IsVideoFileReady || IsError)
					{
						return true;
					}
					return IsTransferring;
				}
			}

			public bool IsVideoFileReady
			{
				get
				{
					return isFileReady;
				}
				private set
				{
					if (SetPropertyValue(value, ref isFileReady, EncryptedResourceLoader.GetString(382277466)))
					{
						OnPropertyChanged(EncryptedResourceLoader.GetString(382277475));
					}
				}
			}

			public bool IsError
			{
				get
				{
					return isError;
				}
				private set
				{
					if (SetPropertyValue(value, ref isError, "IsError"))
					{
						OnPropertyChanged(EncryptedResourceLoader.GetString(382277475));
					}
				}
			}

			public string ErrorMessage
			{
				get
				{
					return errorMessage;
				}
				private set
				{
					if (SetPropertyValue(value, ref errorMessage, "ErrorMessage"))
					{
						IsError = !string.IsNullOrEmpty(errorMessage);
					}
				}
			}

			public bool IsTransferring
			{
				get
				{
					return isTransferring;
				}
				private set
				{
					SetPropertyValue(value, ref isTransferring, EncryptedResourceLoader.GetString(382277248));
					OnPropertyChanged(EncryptedResourceLoader.GetString(382277475));
				}
			}

			public long TotalSize
			{
				get
				{
					return totalSize;
				}
				private set
				{
					if (SetPropertyValue(value, ref totalSize, EncryptedResourceLoader.GetString(382277291)))
					{
						OnPropertiesChanged(new string[2]
						{
							EncryptedResourceLoader.GetString(382277307),
							EncryptedResourceLoader.GetString(382277317)
						});
					}
				}
			}

			public string TotalSizeString => Formatter.RoundByteLength(totalSize, true);

			public long TransferredSize
			{
				get
				{
					return transferredSize;
				}
				private set
				{
					if (SetPropertyValue(value, ref transferredSize, EncryptedResourceLoader.GetString(382277329)))
					{
						OnPropertiesChanged(new string[2]
						{
							EncryptedResourceLoader.GetString(382277371),
							EncryptedResourceLoader.GetString(382277317)
						});
					}
				}
			}

			public string TransferredSizeString => Formatter.RoundByteLength(transferredSize, true);

			/// <summary>
			/// The byte count still to arrive; UpdateDownloadProgress sums it across remote nodes
			/// to estimate the remaining time.
			/// </summary>
			public long RemainingSize => totalSize - transferredSize;

			public double TransferProgress
			{
				get
				{
					return transferProgress;
				}
				private set
				{
					SetPropertyValue(value, ref transferProgress, EncryptedResourceLoader.GetString(382277151));
				}
			}

			public string TransferRateString
			{
				get
				{
					if (!transferRate.IsWarmedUp)
					{
						return LocalizedStrings3.LocalizedText035();
					}
					return Formatter.RoundByteLength((long)transferRate.SmoothVelocity, true) + EncryptedResourceLoader.GetString(382277160);
				}
			}

			public double? TransferRate
			{
				get
				{
					if (!transferRate.IsWarmedUp)
					{
						return null;
					}
					return transferRate.SmoothVelocity;
				}
			}

			/// <summary>
			/// For a remote node it clears the error, starts the transfer and waits on a pool
			/// thread for completion or cancellation. For the local node it just marks the file
			/// ready at full progress. In both cases a ready file is loaded into Record. An
			/// ApplicationException is stored in ErrorMessage and rethrown, and IsTransferring is
			/// cleared in finally even after an early return.
			/// </summary>
			public async Task TransferAsync(CancellationToken ctoken)
			{
				IsTransferring = true;
				TransferProgress = 0.0;
				transferStart = DateTime.Now;
				transferRate.Reset(0.0);
				try
				{
					try
					{
						if (IsRemote)
						{
							if (string.IsNullOrEmpty(remoteFileName))
							{
								return;
							}
							ErrorMessage = null;
							transferCompletedEvent.Reset();
							StartTransfer();
							await Task.Run(() =>
							{
								// WaitAny returns index 1 when the cancellation token fired first.
								// The client is then disposed on the main thread, but the wait
								// continues for transferCompletedEvent, so the method does not
								// return before transfer_Complete has set the final state.
								if (WaitHandle.WaitAny(new WaitHandle[2] { transferCompletedEvent, ctoken.WaitHandle }) == 1)
								{
									ViewModelHelper.BeginInvokeOnMainThread(() => ApplicationHelpers.DisposeAll(new IDisposable[1] { transfer }));
									transferCompletedEvent.WaitOne();
								}
							});
						}
						else
						{
							IsError = false;
							TransferProgress = 1.0;
							IsVideoFileReady = true;
						}
						if (IsVideoFileReady)
						{
							Record = new RecordViewModel(localFileName, false);
							await Record.UpdateFromFileAsync();
						}
					}
					catch (ApplicationException ex)
					{
						ErrorMessage = ex.Message;
						throw;
					}
				}
				finally
				{
					IsTransferring = false;
				}
			}

			/// <summary>
			/// Creates the local target file first and reports failure with the file and node
			/// names. If the slave returns no client, StartTransfer returns false or anything
			/// throws, the stream is disposed, the partial file is deleted and an
			/// ApplicationException is thrown; the inner error is null when nothing threw. On
			/// success the stream stays open for the transfer.
			/// </summary>
			private void StartTransfer()
			{
				Stream stream = null;
				try
				{
					stream = File.Create(localFileName);
				}
				catch (Exception ex)
				{
					trace.Warning(ex, EncryptedResourceLoader.GetString(382277183), new object[1] { localFileName });
					throw new ApplicationException(string.Format(LocalizedStrings3.LocalizedText026(), localFileName, name), ex);
				}
				Exception error = null;
				bool started = false;
				try
				{
					transfer = slave.StartFileTransfer();
					if (transfer != null)
					{
						transfer.AddProgressListener(transfer_Progress);
						transfer.AddCompletedListener(transfer_Complete);
						if (transfer.StartTransfer(remoteFileName, stream))
						{
							started = true;
						}
					}
				}
				catch (Exception ex)
				{
					error = ex;
				}
				if (started)
				{
					trace.Information(EncryptedResourceLoader.GetString(382277231), new object[3] { remoteFileName, name, localFileName });
					return;
				}
				trace.Warning(error, EncryptedResourceLoader.GetString(382276001), new object[1] { name });
				ApplicationHelpers.DisposeAll(new IDisposable[1] { stream });
				SafeDeleteLocalFile();
				throw new ApplicationException(string.Format(LocalizedStrings3.LocalizedText079(), name), error);
			}

			/// <summary>
			/// Logs and swallows delete failures, so cleanup never replaces the error being
			/// reported.
			/// </summary>
			private void SafeDeleteLocalFile()
			{
				try
				{
					trace.Information(EncryptedResourceLoader.GetString(382276056) + localFileName);
					File.Delete(localFileName);
				}
				catch (Exception ex)
				{
					trace.Warning(ex, null);
				}
			}

			/// <summary>
			/// StartTicks and EndTicks carry the total and transferred byte counts here; for
			/// example, 250 of 1000 gives a progress of 0.25. A zero total leaves the previous
			/// progress unchanged. The rate sample uses cumulative bytes against seconds since
			/// transferStart.
			/// </summary>
			private void transfer_Progress(object sender, TimestampRangeEventArgs e)
			{
				ViewModelHelper.BeginInvokeOnMainThread(() =>
				{
					TotalSize = e.StartTicks;
					TransferredSize = e.EndTicks;
					if (e.StartTicks > 0)
					{
						TransferProgress = e.EndTicks / (double)e.StartTicks;
					}
					transferRate.RegisterValue(e.EndTicks, (DateTime.Now - transferStart).TotalSeconds);
					OnPropertiesChanged(new string[2]
					{
						EncryptedResourceLoader.GetString(382277529),
						EncryptedResourceLoader.GetString(382277542)
					});
				});
			}

			/// <summary>
			/// The file counts as ready only when the transfer has neither an error nor a
			/// cancellation. The client is unhooked and disposed on the callback thread, and any
			/// partial file is removed. A cancellation leaves the error null. Property updates go
			/// to the main thread, and the completion event is set last so the waiter sees the
			/// final state.
			/// </summary>
			private void transfer_Complete(object sender, CaptureErrorEventArgs e)
			{
				FileTransferClient completedTransfer = (FileTransferClient)sender;
				bool isVideoReady = !e.HasError && !e.IsCanceled;
				completedTransfer.RemoveProgressListener(transfer_Progress);
				completedTransfer.RemoveCompletedListener(transfer_Complete);
				ApplicationHelpers.DisposeAll(new IDisposable[1] { completedTransfer });
				if (!isVideoReady)
				{
					SafeDeleteLocalFile();
				}
				string error = null;
				if (e.HasError)
				{
					trace.Warning(e.Exception, EncryptedResourceLoader.GetString(382276072), new object[1] { name });
					ApplicationException applicationException = e.Exception as ApplicationException;
					error = applicationException != null ? applicationException.Message : string.Format(EncryptedResourceLoader.GetString(382275870), name);
				}
				else if (e.IsCanceled)
				{
					trace.Information(EncryptedResourceLoader.GetString(382275912), new object[1] { name });
				}
				else
				{
					trace.Information(EncryptedResourceLoader.GetString(382275966), new object[1] { name });
				}
				ViewModelHelper.BeginInvokeOnMainThread(() =>
				{
					IsVideoFileReady = isVideoReady;
					ErrorMessage = error;
					if (IsVideoFileReady)
					{
						TransferProgress = 1.0;
					}
					transferCompletedEvent.Set();
				});
			}

			/// <summary>
			/// Runs the slave call on a pool thread and never throws: an exception or a false
			/// result is only logged as a warning.
			/// </summary>
			public async Task DeleteRemoteFileAsync()
			{
				Exception error = null;
				bool deleted = false;
				try
				{
					deleted = await Task.Run(() => slave.DeleteVideoFile(remoteFileName));
				}
				catch (Exception ex)
				{
					error = ex;
				}
				if (deleted)
				{
					trace.Information(EncryptedResourceLoader.GetString(382277581), new object[2] { remoteFileName, name });
				}
				else
				{
					trace.Warning(error, EncryptedResourceLoader.GetString(382277630), new object[1] { name });
				}
			}

			/// <summary>
			/// Also clears IsVideoFileReady and Record, so the node no longer points at the deleted
			/// file.
			/// </summary>
			public void DeleteLocalFile()
			{
				SafeDeleteLocalFile();
				IsVideoFileReady = false;
				Record = null;
			}
		}
	}
}
