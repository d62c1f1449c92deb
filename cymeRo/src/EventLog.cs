/*
 * Turns selected view-model events (video merge, background evaluation, recording start and stop,
 * playback pause, export completion) into log messages published through one Notified event.
 * SetViewModel is called once to store the view model and attach handlers; Dispose detaches the
 * same handlers. Each handler builds an EventMessage from a resource string and, where there is
 * one, a payload object. It then passes the message to DelegateHelper.RaiseEventAsync wrapped in
 * ContextEventArgs. The nested classes convert event arguments and recording statistics into
 * Newtonsoft-serializable payloads whose JSON names come from their JsonProperty attributes.
 */
using System;
using System.Linq;
using cytaRia;
using cymeRo.Base.Statistics;
using cymeRo.Core.Tasks;
using cymeRo.Recorder.ViewModel;
using cymeRo.ViewModel;
using Newtonsoft.Json;

internal sealed class EventLog :
	IFrameNotifier,
	IDisposable
{
	#region Fields

	/// <summary>
	/// Set only once, by SetViewModel; both Subscribe and Unsubscribe read it to reach the event
	/// sources.
	/// </summary>
	private MainWindowViewModel _windowViewModel;

	/// <summary>
	/// Makes Dispose idempotent so the handlers are detached at most once.
	/// </summary>
	private bool _disposed;

	#endregion


	#region Events

	/// <summary>
	/// Every handler in this class raises this event with a ContextEventArgs wrapping one
	/// EventMessage.
	/// </summary>
	public event EventHandler<ContextEventArgs> Notified;

	#endregion


	#region Methods public

	/// <summary>
	/// Must be called exactly once; a second call throws before the field changes, so handlers are
	/// never attached twice to the same sources.
	/// </summary>
	public void SetViewModel(
		MainWindowViewModel windowViewModel)
	{
		if (_windowViewModel != null)
		{
			throw new InvalidOperationException(
				EncryptedResourceLoader.GetString(382305512));
		}
		_windowViewModel = windowViewModel;
		
		// Runs after the assignment because Subscribe reads the field.
		Subscribe();
	}

	public void AddFrameHandler(
		EventHandler<ContextEventArgs> handler)
	{
		Notified += handler;
	}

	/// <summary>
	/// Removing a delegate that was never added leaves the event unchanged, per standard C# event
	/// semantics.
	/// </summary>
	public void RemoveFrameHandler(
		EventHandler<ContextEventArgs> handler)
	{
		Notified -= handler;
	}

	/// <summary>
	/// After the first call, further calls do nothing.
	/// </summary>
	public void Dispose()
	{
		if (!_disposed)
		{
			Unsubscribe();
			_disposed = true;
		}
	}

	#endregion


	#region Methods private and anonymous

	/// <summary>
	/// Attaches six handlers; this list must stay in step with Unsubscribe, or a handler would
	/// outlive Dispose.
	/// </summary>
	private void Subscribe()
	{
		_windowViewModel.HomePage.MergeVideosCompleted +=
			HomePage_MergeVideosCompleted;
		
		_windowViewModel.Recorder.Background.EvaluateBackgroundCompleted +=
			RecorderBackground_EvaluateBackgroundCompleted;
		
		_windowViewModel.Recorder.Record.RecordingStarted +=
			RecorderRecord_RecordingStarted;
		
		_windowViewModel.Recorder.Record.RecordingStopped +=
			RecorderRecord_RecordingStopped;
		
		_windowViewModel.Player.PlaybackPaused +=
			Player_PlaybackPaused;

		_windowViewModel.Player.Export.TaskFinished +=
			PlayerExport_TaskFinished;
	}

	/// <summary>
	/// Mirrors Subscribe one for one.
	/// </summary>
	private void Unsubscribe()
	{
		_windowViewModel.HomePage.MergeVideosCompleted -=
			HomePage_MergeVideosCompleted;
		
		_windowViewModel.Recorder.Background.EvaluateBackgroundCompleted -=
			RecorderBackground_EvaluateBackgroundCompleted;
		
		_windowViewModel.Recorder.Record.RecordingStarted -=
			RecorderRecord_RecordingStarted;
		
		_windowViewModel.Recorder.Record.RecordingStopped -=
			RecorderRecord_RecordingStopped;
		
		_windowViewModel.Player.PlaybackPaused -=
			Player_PlaybackPaused;

		_windowViewModel.Player.Export.TaskFinished -=
			PlayerExport_TaskFinished;
	}

	private void Player_PlaybackPaused(
		object sender,
		EventArgs e)
	{
		// Playback pause has no payload, so the args slot is null.
		var eventLogItem = EventMessage.Create(
			EncryptedResourceLoader.GetString(382305282),
			null);

		DelegateHelper.RaiseEventAsync(
			this,
			Notified,
			new ContextEventArgs(eventLogItem));
	}

	/// <summary>
	/// Logs export completion only when the task description has an extension VideoExporter
	/// recognizes; any other finished task is ignored.
	/// </summary>
	private void PlayerExport_TaskFinished(
		object sender,
		TaskHolder e)
	{
		if (!VideoExporter.HasKnownExtension(e.Task.GetDescription()))
		{
			return;
		}

		var eventLogItem = EventMessage.Create(
			EncryptedResourceLoader.GetString(382305324),
			AsyncOperationCompletedArgs.FromTask(e.Task));

		DelegateHelper.RaiseEventAsync(
			this,
			Notified,
			new ContextEventArgs(eventLogItem));
	}

	/// <summary>
	/// Builds its payload from the completion args, like the merge handler.
	/// </summary>
	private void RecorderBackground_EvaluateBackgroundCompleted(
		object sender,
		AsyncOperationCompletedEventArgs e)
	{
		var eventLogItem = EventMessage.Create(
			EncryptedResourceLoader.GetString(382305328),
			AsyncOperationCompletedArgs.FromEventArgs(e));

		DelegateHelper.RaiseEventAsync(
			this,
			Notified,
			new ContextEventArgs(eventLogItem));
	}

	private void RecorderRecord_RecordingStarted(
		object sender,
		RecordingStartedEventArgs e)
	{
		var eventLogItem = EventMessage.Create(
			EncryptedResourceLoader.GetString(382305388),
			RecordingStartedArgs.FromArgs(e));

		// Sender is this object, not the recorder view model that raised the original event.
		DelegateHelper.RaiseEventAsync(
			this,
			Notified,
			new ContextEventArgs(eventLogItem));
	}

	private void RecorderRecord_RecordingStopped(
		object sender,
		RecordingStoppedEventArgs e)
	{
		var eventLogItem = EventMessage.Create(
			EncryptedResourceLoader.GetString(382305396),
			RecordingStoppedArgs.FromEventArgs(e));
		
		DelegateHelper.RaiseEventAsync(
			this,
			Notified,
			new ContextEventArgs(eventLogItem));
	}

	private void HomePage_MergeVideosCompleted(
		object sender,
		AsyncOperationCompletedEventArgs e)
	{
		var eventLogItem = EventMessage.Create(
			EncryptedResourceLoader.GetString(382306204),
			AsyncOperationCompletedArgs.FromEventArgs(e));

		DelegateHelper.RaiseEventAsync(
			this,
			Notified,
			new ContextEventArgs(eventLogItem));
	}

	#endregion


	#region Nested types

	/// <summary>
	/// Common success/cancel/error payload for operations reported either through completion event
	/// args or as background tasks.
	/// </summary>
	private sealed class AsyncOperationCompletedArgs
	{
		public static AsyncOperationCompletedArgs FromEventArgs(
			AsyncOperationCompletedEventArgs args)
		{
			// Success requires neither flag; for example IsFaulted true and IsCancelled false
			// gives success false, cancelled false and the formatted exception text.
			var result = new AsyncOperationCompletedArgs
			{
				Success = !args.IsCancelled && !args.IsFaulted,
				Cancelled = args.IsCancelled,
				Error = args.IsFaulted ?
					FormatException(args.Exception) : null
			};

			return result;
		}

		public static AsyncOperationCompletedArgs FromTask(
			IBackgroundTask task)
		{
			// Success means Status is Completed. Cancelled takes IsFailed() when the task is a
			// ProgressTaskBase and false for any other task type. Error is copied from
			// ErrorMessage.
			var result = new AsyncOperationCompletedArgs
			{
				Success = task.Status == TaskStatus.Completed,
				Cancelled = (task as ProgressTaskBase)?.IsFailed() ?? false,
				Error = task.ErrorMessage
			};

			return result;
		}

		/// <summary>
		/// For an AggregateException the inner messages are joined with a blank line between them,
		/// so inner messages "A" and "B" give "A", two newlines, "B"; any other exception yields
		/// its own Message.
		/// </summary>
		private static string FormatException(
			Exception ex)
		{
			AggregateException aggregateException;

			if ((aggregateException = ex as AggregateException) != null)
			{
				return string.Join(
					Environment.NewLine + Environment.NewLine,
					aggregateException.InnerExceptions
						.Select(e => e.Message));
			}
			
			return ex.Message;
		}

		/// <summary>
		/// Newtonsoft serializes these private properties because JsonProperty opts them in.
		/// </summary>
		[JsonProperty(
			PropertyName = "success")]
		private bool Success { get; set; }

		[JsonProperty(
			PropertyName = "cancelled")]
		private bool Cancelled { get; set; }
		
		[JsonProperty(
			PropertyName = "error")]
		private string Error { get; set; }
	}

	/// <summary>
	/// Payload for recording start: the file name and the start moment, converted to local time and
	/// formatted with a resource format string.
	/// </summary>
	private sealed class RecordingStartedArgs
	{
		public static RecordingStartedArgs FromArgs(
			RecordingStartedEventArgs args)
		{
			var result = new RecordingStartedArgs
			{
				FilePath = args.FileName,
				StartMoment = args.StartMoment.ToLocalTime().ToString(
					EncryptedResourceLoader.GetString(382305620))
			};

			return result;
		}

		[JsonProperty("filePath")]
		public string FilePath { get; set; }

		[JsonProperty("startMoment")]
		public string StartMoment { get; set; }
	}

	private sealed class RecordingStoppedArgs
	{
		public static RecordingStoppedArgs FromEventArgs(
			RecordingStoppedEventArgs e)
		{
			// The outcomes are traced case by case. A non-empty ErrorMessage makes both flags
			// false. A null LocalResult is cancelled. With no exception, a frame count of -1 or
			// less is cancelled and 0 or more is success. A LocalResult exception makes both
			// false.
			var result = new RecordingStoppedArgs
			{
				Success =
					string.IsNullOrEmpty(e.ErrorMessage) &&
					e.LocalResult != null &&
					e.LocalResult.GetException() == null &&
					e.LocalResult.GetFrameCount() >= 0,
				Cancelled =
					string.IsNullOrEmpty(e.ErrorMessage) &&
					(e.LocalResult == null ||
					 e.LocalResult.GetException() == null && e.LocalResult.GetFrameCount() < 0),
				Error = GetError(e)
			};

			// File details and statistics are filled only on success, so the other cases leave
			// them at their defaults.
			if (result.Success)
			{
				result.FilePath = e.LocalResult.FileName;
				result.FileSize = e.LocalResult.FileSize;
				result.Duration = e.LocalResult.Duration;
				// The reported count is one more than GetFrameCount(); for example 99 becomes 100.
				result.FrameCount = e.LocalResult.GetFrameCount() + 1;
				result.Statistics =
					VideoRecordStatistics.FromVideoRecordStatistics(
						e.LocalResult.Statistics);
			}

			// Remote results are attached whether or not the local recording succeeded.
			if (e.RemoteResults != null)
			{
				result.SlaveResults = e.RemoteResults.Select(
					SlaveResult.FromSlaveResult).ToArray();
			}
			
			return result;
		}

		/// <summary>
		/// Precedence: the event's ErrorMessage, then the message of an ApplicationException from
		/// LocalResult, then a fixed resource message for any other exception; null when none
		/// applies.
		/// </summary>
		private static string GetError(
			RecordingStoppedEventArgs e)
		{
			if (!string.IsNullOrEmpty(e.ErrorMessage))
			{
				return e.ErrorMessage;
			}

			ApplicationException appException;

			if (e.LocalResult != null)
			{
				if ((appException = e.LocalResult.GetException() as ApplicationException) !=
				    null)
				{
					return appException.Message;
				}

				if (e.LocalResult.GetException() != null)
				{
					return EncryptedResourceLoader.GetString(382305414);
				}
			}

			return null;
		}

		[JsonProperty(
			PropertyName = "success")]
		private bool Success { get; set; }

		[JsonProperty(
			PropertyName = "cancelled")]
		private bool Cancelled { get; set; }
		
		[JsonProperty(
			PropertyName = "error")]
		private string Error { get; set; }

		[JsonProperty(
			PropertyName = "filePath")]
		private string FilePath { get; set; }

		[JsonProperty(
			PropertyName = "fileSize")]
		private long FileSize { get; set; }

		[JsonProperty(
			PropertyName = "duration")]
		private TimeSpan Duration { get; set; }

		[JsonProperty(
			PropertyName = "frameCount")]
		private int FrameCount { get; set; }

		[JsonProperty(
			PropertyName = "statistics")]
		private VideoRecordStatistics Statistics { get; set; }

		[JsonProperty(
			PropertyName = "slaveResults")]
		private SlaveResult[] SlaveResults { get; set; }
	}

	/// <summary>
	/// Per-remote payload; HostName is read through GetSlave().GetSlaveInfo(), and success needs no
	/// error plus a non-empty source file name.
	/// </summary>
	private sealed class SlaveResult
	{
		public static SlaveResult FromSlaveResult(
			RecordingSession.SlaveRecordingResult2 slaveResult)
		{
			var result = new SlaveResult
			{
				HostName = slaveResult.GetSlave().GetSlaveInfo().HostName,
				Success = slaveResult.GetError() == null &&
				          !string.IsNullOrEmpty(slaveResult.GetSourceFileName()),
				Error = GetError(slaveResult)
			};

			// The remote file path and statistics are set only for successful results.
			if (result.Success)
			{
				result.RemoteFilePath = slaveResult.GetSourceFileName();
				result.Statistics = VideoRecordStatistics.FromVideoRecordStatistics
					(slaveResult.Statistics);
			}
			
			return result;
		}

		/// <summary>
		/// Same precedence as the local GetError, without an event-level message.
		/// </summary>
		private static string GetError(
			RecordingSession.SlaveRecordingResult2 slaveResult)
		{
			ApplicationException appException;

			if ((appException = slaveResult.GetError() as ApplicationException) != null)
			{
				return appException.Message;
			}

			if (slaveResult.GetError() != null)
			{
				return EncryptedResourceLoader.GetString(382305414);
			}

			return null;
		}

		[JsonProperty(
			PropertyName = "hostName")]
		private string HostName { get; set; }

		[JsonProperty(
			PropertyName = "success")]
		private bool Success { get; set; }

		[JsonProperty(
			PropertyName = "error")]
		private string Error { get; set; }

		[JsonProperty(
			PropertyName = "remoteFilePath")]
		private string RemoteFilePath { get; set; }

		[JsonProperty(
			PropertyName = "statistics")]
		private VideoRecordStatistics Statistics { get; set; }
	}

	/// <summary>
	/// Copies the average, deviation, min and max from the math library's value into a serializable
	/// form.
	/// </summary>
	private sealed class StatisticalValue
	{
		public static StatisticalValue FromStatisticalValue(
			zalleLixMath.StatisticalValue value)
		{
			var result = new StatisticalValue
			{
				Average = value.Average,
				Deviation = value.Deviation,
				Min = value.Min,
				Max = value.Max
			};
			
			return result;
		}

		[JsonProperty(
			PropertyName = "average")]
		private double Average
		{
			get;
			set;
		}

		[JsonProperty(
			PropertyName = "deviation")]
		private double Deviation
		{
			get;
			set;
		}

		[JsonProperty(
			PropertyName = "min")]
		private double Min
		{
			get;
			set;
		}

		[JsonProperty(
			PropertyName = "max")]
		private double Max
		{
			get;
			set;
		}
	}

	/// <summary>
	/// Copies three per-second statistics and four counters for one device or channel; the two
	/// longest values are renamed in JSON to maxSpanOfBadFrames and maxFrameGap.
	/// </summary>
	private sealed class VideoRecordItemStatistics
	{
		public static VideoRecordItemStatistics
			FromIVideoRecordItemStatistics(
				string deviceName,
				IVideoRecordItemStatistics
					stat)
		{
			var result = new VideoRecordItemStatistics
			{
				DeviceName = deviceName,
				FramesPerSecond = StatisticalValue.FromStatisticalValue(
					stat.FramesPerSecond),
				BadFramesPerSecond = StatisticalValue.FromStatisticalValue(
					stat.BadFramesPerSecond),
				FrameGapsPerSecond = StatisticalValue.FromStatisticalValue(
					stat.FrameGapsPerSecond),
				TotalBadFrames = stat.TotalBadFrames,
				TotalFrameGaps = stat.TotalFrameGaps,
				MaxSpanOfBadFrames = stat.LongestBadFramesSegment,
				MaxFrameGap = stat.LongestFrameGap
			};

			return result;
		}

		[JsonProperty("deviceName")]
		private string DeviceName { get; set; }

		[JsonProperty("framesPerSecond")]
		private StatisticalValue FramesPerSecond { get; set; }

		[JsonProperty("badFramesPerSecond")]
		private StatisticalValue BadFramesPerSecond { get; set; }

		[JsonProperty("frameGapsPerSecond")]
		private StatisticalValue FrameGapsPerSecond { get; set; }

		[JsonProperty("totalBadFrames")]
		private int TotalBadFrames { get; set; }

		[JsonProperty("totalFrameGaps")]
		private int TotalFrameGaps { get; set; }

		[JsonProperty("maxSpanOfBadFrames")]
		private int MaxSpanOfBadFrames { get; set; }

		[JsonProperty("maxFrameGap")]
		private int MaxFrameGap { get; set; }
	}
    
	/// <summary>
	/// Builds an overall entry, the two channel mistiming statistics, and a per-device array.
	/// </summary>
	private sealed class VideoRecordStatistics
	{
		public static VideoRecordStatistics
			FromVideoRecordStatistics(
				cymeRo.Base.Statistics.VideoRecordStatistics vrs)
		{
			var result = new VideoRecordStatistics
			{
				OverallStatistics =
					VideoRecordItemStatistics.
						FromIVideoRecordItemStatistics(
							EncryptedResourceLoader.GetString(382305469),
							vrs.GlobalStatistics),
				PrimaryChannelMistiming =
					StatisticalValue.FromStatisticalValue(
						vrs.PrimarySyncDelta),
				SecondaryChannelMistiming =
					StatisticalValue.FromStatisticalValue(
						vrs.SecondarySyncDelta)
			};

			var primaryStatsCount = vrs.PrimaryStatistics.Count;
			// pairing is 2 when secondary statistics exist and are non-empty, else 1. The array
			// interleaves channels: with 3 devices and secondary data, device i=1 goes to index 2
			// (primary) and 3 (secondary), 6 entries in all. Without secondary data each device
			// sits at index i.
			var pairing = 
				vrs.SecondaryStatistics != null &&
				vrs.SecondaryStatistics.Count > 0 ?
					2 :
					1;

			result.DevicesStatistics =
				new VideoRecordItemStatistics[primaryStatsCount * pairing];

			for (var i = 0; i < primaryStatsCount; i++)
			{
				// The label is the model name, a resource separator, the 1-based device number,
				// and a primary suffix only when paired. ModelNames must have at least
				// primaryStatsCount entries, and so must SecondaryStatistics when paired.
				result.DevicesStatistics[i * pairing] =
					VideoRecordItemStatistics.
						FromIVideoRecordItemStatistics(
							vrs.ModelNames[i] +
							EncryptedResourceLoader.GetString(382305487) +
							(i + 1) +
							(pairing > 1 ? EncryptedResourceLoader.GetString(382305478) : string.Empty),
							vrs.PrimaryStatistics[i]);

				if (pairing == 2)
				{
					result.DevicesStatistics[i * pairing + 1] =
						VideoRecordItemStatistics.
							FromIVideoRecordItemStatistics(
								vrs.ModelNames[i] +
								EncryptedResourceLoader.GetString(382305487) +
								(i + 1) +
								EncryptedResourceLoader.GetString(382305495),
								vrs.SecondaryStatistics[i]);
				}
			}

			return result;
		}

		[JsonProperty("overallStatistics")]
		private VideoRecordItemStatistics OverallStatistics { get; set; }

		[JsonProperty("devicesStatistics")]
		private VideoRecordItemStatistics[] DevicesStatistics { get; set; }

		[JsonProperty("primaryChannelMistiming")]
		private StatisticalValue PrimaryChannelMistiming { get; set; }

		[JsonProperty("secondaryChannelMistiming")]
		private StatisticalValue SecondaryChannelMistiming { get; set; }
	}
	#endregion
}
