/*
 * Drives one capture session that can write frames from a bundle of video, gyro and sound sources
 * to a file, stream them through a broadcast session, or do both at once. Public calls are
 * forwarded to a state object implementing IRecorderControl. An idle state prepares and starts
 * either path, a recording-only state and a broadcasting-only state each run one path, and a
 * combined state adds a recording on top of a running broadcast. The session holds the shared
 * fields (engine, recorders, streams, file name, source bundle) under syncRoot, and each state
 * changes them and then swaps itself out through SetState. Callers set the source bundle and frame
 * sources first, then prepare (StartRecording or OpenBroadcastStream), then start
 * (StartRecordingAt or ApplyBackgroundMarkers), and finish with StopRecording or StopBroadcasting.
 * While a recording runs, a delayed-task loop reports progress once per second and fails the
 * engine when disk space runs low.
 */
using zalleLixDepthSensorCalibration;

using cytaRia;

using cymeRo.Base;
using cymeRo.Base.GyroSource;
using cymeRo.Base.Statistics;
using cymeRo.Base.VideoSource;
using cymeRo.Core;
using cymeRo.Core.Recording;
using cymeRo.Recorder;
using cymeRo.Recorder.Bundles;
using cymeRo.Recorder.Managers;
using cymeRo.Recorder.Rendering;
using cymeRo.Rendering.SharpDX;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// The nested state classes read and write these private fields directly through their owner
/// reference, mostly while holding syncRoot; the event handler fields are instead swapped lock-free
/// by the Add and Remove methods.
/// </summary>
internal sealed class RecordingSession3 : IDisposable
{
	private static readonly TraceWriter Tracer = new TraceWriter(typeof(RecordingSession3));

	/// <summary>
	/// Monitor locks are reentrant on the same thread, so state methods that already hold syncRoot
	/// can still call locking getters such as GetSourceBundle, GetFrameSources and the compression
	/// properties without deadlocking.
	/// </summary>
	private readonly object syncRoot = new object();

	/// <summary>
	/// Built by IdleState.StartBroadcast, given its triangles and tolerance by
	/// ApplyBackgroundMarkers, and disposed when a broadcast stops or the session is disposed.
	/// </summary>
	private FrameProcessor frameProcessor = null;

	private BackgroundMarkers backgroundMarkers = null;

	/// <summary>
	/// Both this bundle and frameSources must be non-null before the idle state allows a recording
	/// or a broadcast to start.
	/// </summary>
	private SourceBundleInfo sourceBundle = null;

	private IEnumerable<TrackingState> frameSources = null;

	/// <summary>
	/// Used for channels whose descriptor reports IsDepth; colorCompressionMethod covers all other
	/// channels (see CreateCompressionOptions).
	/// </summary>
	private CompressionMethod depthCompressionMethod = CompressionMethod.None;

	private CompressionMethod colorCompressionMethod = CompressionMethod.None;

	private int jpegQuality = 100;

	/// <summary>
	/// Raised when IsSessionActive changes value; readyChanged is raised when CanStart changes
	/// value.
	/// </summary>
	private EventHandler recordingStateChanged = null;

	/// <summary>
	/// Opened by OpenRecordingFile and handed to the recorder; the recording stop paths close it
	/// themselves only when the engine never started, and set it to null afterwards.
	/// </summary>
	private FileStream fileStream = null;

	private CompositeFrameRecorder frameRecorder = null;

	/// <summary>
	/// Set by OpenRecordingFile, copied into the RecordingEventArgs, and cleared by the
	/// recording-only stop.
	/// </summary>
	private string fileName = null;

	private EventHandler readyChanged = null;

	/// <summary>
	/// Set by OpenBroadcastStream and passed to the broadcast session; SessionStateBase closes it
	/// directly only when the broadcast engine is not running.
	/// </summary>
	private Stream broadcastStream = null;

	private IStreamEndpoint streamEndpoint = null;

	/// <summary>
	/// Non-null while a broadcast is prepared or running; when it is set, CreateRecordingEventArgs
	/// reads from its Recorder instead of frameRecorder.
	/// </summary>
	private RecordingSession2 broadcastSession = null;

	/// <summary>
	/// The single engine for the active path: the recording engine from IdleState.PrepareRecording
	/// or the broadcast engine from IdleState.StartBroadcast, which a recording added during a
	/// broadcast shares.
	/// </summary>
	private MainEngine engine = null;

	/// <summary>
	/// Holds the GC latency mode that was in force before EnterLowLatencyMode; null means the mode
	/// has not been changed.
	/// </summary>
	private GCLatencyMode? savedLatencyMode = null;

	/// <summary>
	/// Each event field here is changed through its Add and Remove pair and raised through
	/// DelegateHelper.RaiseEvent.
	/// </summary>
	private EventHandler<RecordingEventArgs> recordingStarted = null;

	private EventHandler<RecordingEventArgs> recordingProgress = null;

	private EventHandler<RecordingEventArgs> recordingStopped = null;

	private EventHandler<RecordingEventArgs> recordingFailed = null;

	private EventHandler<BroadcastingEventArgs> broadcastingStarted = null;

	private EventHandler<BroadcastingEventArgs> broadcastingStopped = null;

	private EventHandler<BroadcastingEventArgs> broadcastingFailed = null;

	/// <summary>
	/// Static initializers run in textual order, so DefaultFileName, BaseNamePattern and
	/// DefaultFilePath read fields declared above them and must stay below those fields.
	/// </summary>
	private static readonly string DefaultBaseName = EncryptedResourceLoader.GetString(382286909);

	private static readonly string DefaultFileName = DefaultBaseName + ImageFileTypes.Default.Extension;

	private static readonly string DocumentsFolder = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

	/// <summary>
	/// Matches the base name as literal, case-insensitive text, so GetResolvedFileName can replace
	/// any occurrence of it in the file name part with a timestamp.
	/// </summary>
	private static readonly Regex BaseNamePattern = new Regex(Regex.Escape(DefaultBaseName), RegexOptions.IgnoreCase | RegexOptions.Compiled);

	/// <summary>
	/// The documents folder joined with the base name and the default image extension;
	/// destinationFileName starts with this value.
	/// </summary>
	public static readonly string DefaultFilePath = RecordingSession3.DocumentsFolder + Path.DirectorySeparatorChar + RecordingSession3.DefaultFileName;

	/// <summary>
	/// May contain the base name as a placeholder; GetResolvedFileName puts the current time in its
	/// place when the recording file is opened.
	/// </summary>
	private string destinationFileName = RecordingSession3.DefaultFilePath;

	/// <summary>
	/// Wraps ReportProgress with a one-second Interval; the progress loop waits for that Interval
	/// between passes.
	/// </summary>
	private readonly IntervalActionInvoker progressInvoker = null;

	/// <summary>
	/// Ends the progress loop once it is true; OnRecorderStopped sets it, and each successful
	/// prepare clears it.
	/// </summary>
	private bool progressStopped = false;

	/// <summary>
	/// The current IRecorderControl, replaced only through SetState; most public queries and
	/// actions delegate to it.
	/// </summary>
	private IRecorderControl state = null;

	/// <summary>
	/// A session starts idle; while recording it reports progress every second.
	/// </summary>
	public RecordingSession3()
	{
		// Every IdleState, this one included, builds a SourceFactory from the IEncoderProvider
		// service, so constructing a session resolves that service.
		state = new IdleState(this);
		progressInvoker = new IntervalActionInvoker(TimeSpan.FromSeconds(1), ReportProgress);
	}

	/// <summary>
	/// Releases only the frame processor. The recording file and the broadcast stream are closed by
	/// the stop paths in the state classes, so a session should be stopped before it is disposed.
	/// </summary>
	public void Dispose()
	{
		DisposableHelper.SafeDispose(frameProcessor);
	}

	public SourceBundleInfo GetSourceBundle()
	{
		lock (syncRoot)
		{
			return sourceBundle;
		}
	}

	/// <summary>
	/// Captures IsSessionActive and CanStart under the lock before the swap, then raises each event
	/// outside the lock only if its value changed. For example, setting the bundle while frame
	/// sources are already set turns the idle checks from false to true and raises both events.
	/// </summary>
	public void SetSourceBundle(SourceBundleInfo bundle)
	{
		bool wasActive;
		bool couldStart;
		lock (syncRoot)
		{
			wasActive = IsSessionActive();
			couldStart = CanStart();
			sourceBundle = bundle;
		}
		RaiseRecordingStateChanged(wasActive);
		RaiseReadyChanged(couldStart);
	}

	public IEnumerable<TrackingState> GetFrameSources()
	{
		lock (syncRoot)
		{
			return frameSources;
		}
	}

	/// <summary>
	/// Uses the same capture, swap and compare steps as SetSourceBundle; the sources are passed to
	/// the recorder, engine and frame processor when a path is next prepared.
	/// </summary>
	public void SetFrameSources(IEnumerable<TrackingState> sources)
	{
		bool wasActive;
		bool couldStart;
		lock (syncRoot)
		{
			wasActive = IsSessionActive();
			couldStart = CanStart();
			frameSources = sources;
		}
		RaiseRecordingStateChanged(wasActive);
		RaiseReadyChanged(couldStart);
	}

	/// <summary>
	/// Read by CreateCompressionOptions while a recorder is being created, so a change affects only
	/// recorders prepared afterwards.
	/// </summary>
	public CompressionMethod DepthCompressionMethod
	{
		get
		{
			lock (syncRoot)
			{
				return depthCompressionMethod;
			}
		}
		set
		{
			lock (syncRoot)
			{
				depthCompressionMethod = value;
			}
		}
	}

	public CompressionMethod ColorCompressionMethod
	{
		get
		{
			lock (syncRoot)
			{
				return colorCompressionMethod;
			}
		}
		set
		{
			lock (syncRoot)
			{
				colorCompressionMethod = value;
			}
		}
	}

	/// <summary>
	/// Stored without a range check and copied into the CompressionOptions of both channels at
	/// prepare time.
	/// </summary>
	public int JpegQuality
	{
		get
		{
			lock (syncRoot)
			{
				return jpegQuality;
			}
		}
		set
		{
			lock (syncRoot)
			{
				jpegQuality = value;
			}
		}
	}

	/// <summary>
	/// Runs three steps under the lock: the lowest current frame rate among the sources, a status
	/// check that throws if any source is not ready, and a free-space check that throws below the
	/// disk threshold. The bundle must already be set.
	/// </summary>
	public void GetPerformanceStats(out double framesPerSecond, out long freeSpace)
	{
		lock (syncRoot)
		{
			// Min picks the slowest source, so rates of 30, 29.5 and 15 give 15; an empty
			// statistics sequence makes Min throw InvalidOperationException.
			framesPerSecond = sourceBundle.GetVideoSourceStatistics().Min((IVideoSourceStatistics s) => s.CurrentFramesPerSecond);
			RecordingSession3.ValidateVideoSources(sourceBundle);
			freeSpace = CheckFreeSpace();
		}
	}

	/// <summary>
	/// Removes the two accepted statuses from the set of source statuses. Statuses {Streaming,
	/// Initialized} leave nothing and pass, while any other status survives Except and causes the
	/// throw; a bundle with no video sources passes.
	/// </summary>
	private static void ValidateVideoSources(SourceBundleInfo bundle)
	{
		// Throws when any source is neither initialized nor streaming.
		if (bundle.GetVideoSources().Select((IVideoSource s) => s.Status).Except(new VideoSourceStatus[2]
		{
			VideoSourceStatus.Initialized,
			VideoSourceStatus.Streaming
		}).Any())
		{
			TraceWriter traceWriter = RecordingSession3.Tracer;
			traceWriter.Warning(EncryptedResourceLoader.GetString(382286922));
			throw new ApplicationException(EncryptedResourceLoader.GetString(382287771));
		}
	}

	/// <summary>
	/// Queries the drive of the target directory with rate -1, so no seconds-left figure is
	/// computed. It throws when the known free space is below 52428800 bytes (50 MiB); unknown free
	/// space (-1) passes and is returned as -1.
	/// </summary>
	private long CheckFreeSpace()
	{
		GetDiskSpace(GetTargetDirectory(), -1L, out var freeSpace, out var _);
		// For example, 41943040 free bytes (40 MiB) throws, while 62914560 (60 MiB) is returned.
		if (freeSpace >= 0 && freeSpace < 52428800)
		{
			TraceWriter traceWriter = RecordingSession3.Tracer;
			traceWriter.Warning(EncryptedResourceLoader.GetString(382287838));
			throw new ApplicationException(string.Format(LocalizedStrings3.LocalizedText021(), Formatter.RoundByteLength(freeSpace, true)));
		}
		return freeSpace;
	}

	/// <summary>
	/// Returns the state's CanStartRecording. It is true in the idle state once the bundle and
	/// frame sources are set and in the broadcasting-only state, and false while a recording runs.
	/// </summary>
	public bool IsSessionActive()
	{
		return state.CanStartRecording();
	}

	/// <summary>
	/// Lock-free subscribe: combine the handler with a snapshot, publish the result with
	/// CompareExchange, and retry if another thread replaced the field in between, so concurrent
	/// Add and Remove calls do not lose a handler.
	/// </summary>
	public void AddRecordingStateChanged(EventHandler handler)
	{
		EventHandler eventHandler = recordingStateChanged;
		EventHandler eventHandler2;
		do
		{
			eventHandler2 = eventHandler;
			EventHandler value = (EventHandler)Delegate.Combine(eventHandler2, handler);
			eventHandler = Interlocked.CompareExchange(ref recordingStateChanged, value, eventHandler2);
		}
		while (eventHandler != eventHandler2);
	}

	/// <summary>
	/// Same retry loop using Delegate.Remove; removing a handler that is not subscribed leaves the
	/// list unchanged.
	/// </summary>
	public void RemoveRecordingStateChanged(EventHandler handler)
	{
		EventHandler eventHandler = recordingStateChanged;
		EventHandler eventHandler2;
		do
		{
			eventHandler2 = eventHandler;
			EventHandler value = (EventHandler)Delegate.Remove(eventHandler2, handler);
			eventHandler = Interlocked.CompareExchange(ref recordingStateChanged, value, eventHandler2);
		}
		while (eventHandler != eventHandler2);
	}

	/// <summary>
	/// Raises only when IsSessionActive now differs from the value the caller captured or passed,
	/// so calls that change nothing raise nothing.
	/// </summary>
	private void RaiseRecordingStateChanged(bool previous)
	{
		if (IsSessionActive() != previous)
		{
			DelegateHelper.RaiseEvent(this, recordingStateChanged);
		}
	}

	public bool IsRecording => state.IsRecording;

	/// <summary>
	/// Returns CanStopRecording. It is true while a recording runs, and in the idle and
	/// broadcasting-only states once a recording has been prepared (in the idle state, a prepared
	/// broadcast also counts).
	/// </summary>
	public bool CheckRecordingFlag()
	{
		return state.CanStopRecording();
	}

	public string GetRecordingPath()
	{
		lock (syncRoot)
		{
			return fileName;
		}
	}

	/// <summary>
	/// Null when there is no engine, such as before a path is prepared or after it has been
	/// stopped.
	/// </summary>
	public DateTime? GetRecordingStart()
	{
		lock (syncRoot)
		{
			return engine?.GetStartTime();
		}
	}

	/// <summary>
	/// Chooses the file name, creates a missing directory and opens the file for exclusive writing.
	/// Any failure is logged and rethrown as ApplicationException with the original as the inner
	/// exception, and fileName keeps the chosen path even then.
	/// </summary>
	private void OpenRecordingFile(string path)
	{
		// A null or empty path falls back to the resolved destination, so a base-name placeholder
		// becomes the current time at this moment.
		fileName = (string.IsNullOrEmpty(path) ? GetResolvedFileName() : path);
		try
		{
			string directory = Path.GetDirectoryName(fileName);
			if (!Directory.Exists(directory))
			{
				Directory.CreateDirectory(directory);
			}
			// FileMode.Create truncates an existing file of the same name; FileShare.None keeps
			// other handles out for the life of the stream, which uses a 131072-byte (128 KiB)
			// buffer.
			this.fileStream = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.None, 131072);
		}
		catch (Exception ex)
		{
			TraceWriter traceWriter = RecordingSession3.Tracer;
			traceWriter.Warning(ex, EncryptedResourceLoader.GetString(382287617), fileName);
			throw new ApplicationException(string.Format(EncryptedResourceLoader.GetString(382287617), ex.Message), ex);
		}
	}

	/// <summary>
	/// Only prepares: the state opens the file and builds the recorder (and in the idle state the
	/// engine), and capture begins with StartRecordingAt. The idle and broadcasting-only states
	/// accept this call; the others throw InvalidOperationException.
	/// </summary>
	public void StartRecording(string filePath, double frameRate, CaptureOptions options, string metadata)
	{
		state.PrepareRecording(filePath, frameRate, options, metadata);
	}

	/// <summary>
	/// Starts capture after StartRecording. The chronometer goes to the engine's Start in the idle
	/// state, or to the broadcast session's Activate in the broadcasting-only state.
	/// </summary>
	public void StartRecordingAt(IChronometer chronometer)
	{
		state.StartRecording(chronometer);
	}

	public void StopRecording()
	{
		if (IsRecording)
		{
			// Null when the engine was not running or no recorder existed; no stopped event is
			// raised then.
			RecordingEventArgs recordingEventArgs = state.GetRecordingArgs();
			if (recordingEventArgs != null)
			{
				DelegateHelper.RaiseEvent(this, recordingStopped, recordingEventArgs);
			}
		}
		else if (IsStateIdle() && CheckRecordingFlag() && !CheckBroadcastingFlag())
		{
			// When nothing is recording, a prepared but unstarted recording is discarded by the
			// recording-only stop, which closes and deletes its file, drops its engine and restores
			// the latency mode; a running or prepared broadcast is left as it is.
			new RecordingOnlyState(this).GetRecordingArgs();
		}
	}

	/// <summary>
	/// When a recording runs alongside the broadcast, the combined state's GetBroadcastingArgs ends
	/// the recording first.
	/// </summary>
	public void StopBroadcasting()
	{
		if (IsBroadcasting)
		{
			// Null when the engine was not running, in which case no stopped event is raised.
			BroadcastingEventArgs broadcastingEventArgs = state.GetBroadcastingArgs();
			if (broadcastingEventArgs != null)
			{
				DelegateHelper.RaiseEvent(this, broadcastingStopped, broadcastingEventArgs);
			}
		}
		else if (IsStateIdle() && CheckBroadcastingFlag())
		{
			// A prepared but unstarted broadcast is discarded by the broadcast stop, which disposes
			// its frame processor, closes its stream and restores the latency mode; a running
			// recording is left as it is.
			new BroadcastingOnlyState(this).GetBroadcastingArgs();
		}
	}

	/// <summary>
	/// Called through the engine's error handler. Failures that arrive while no recording runs are
	/// only logged.
	/// </summary>
	private void HandleRecordingFailure(Exception error)
	{
		bool completed = default(bool);
		Tracer.Warning(error, EncryptedResourceLoader.GetString(382287673));
		if (!IsRecording)
		{
			return;
		}
		// Fallback arguments that hold just the file name. They are read before the stop below
		// clears fileName and are used if that stop throws or returns null.
		RecordingEventArgs recordingEventArgs = new RecordingEventArgs
		{
			FileName = fileName
		};
		try
		{
			// Stops and cleans up through the current state; completed records whether that stop
			// finished without throwing.
			recordingEventArgs = state.GetRecordingArgs() ?? recordingEventArgs;
			completed = true;
		}
		catch (Exception ex)
		{
			Tracer.Warning(ex, EncryptedResourceLoader.GetString(382287681));
			completed = false;
		}
		if (sourceBundle != null && sourceBundle.GetGyroSources() != null)
		{
			// Notifies each gyro source of the halt in parallel, whether or not the stop
			// succeeded.
			Parallel.ForEach(sourceBundle.GetGyroSources(), (IGyroSource gyro) => gyro.InformAboutHalt());
		}
		// The original error is wrapped in an ApplicationException that keeps its message, and
		// then recordingFailed is raised.
		recordingEventArgs.SetException(new ApplicationException(error.Message, error));
		recordingEventArgs.SetCompleted(completed);
		DelegateHelper.RaiseEvent(this, recordingFailed, recordingEventArgs);
	}

	/// <summary>
	/// Returns CanStartBroadcast, which only the idle state can make true, and only when the bundle
	/// and frame sources are set.
	/// </summary>
	public bool CanStart()
	{
		return state.CanStartBroadcast();
	}

	/// <summary>
	/// Same lock-free combine loop as AddRecordingStateChanged, used for the readiness event.
	/// </summary>
	public void AddReadyChanged(EventHandler handler)
	{
		EventHandler eventHandler = readyChanged;
		EventHandler eventHandler2;
		do
		{
			eventHandler2 = eventHandler;
			EventHandler value = (EventHandler)Delegate.Combine(eventHandler2, handler);
			eventHandler = Interlocked.CompareExchange(ref readyChanged, value, eventHandler2);
		}
		while (eventHandler != eventHandler2);
	}

	public void RemoveReadyChanged(EventHandler handler)
	{
		EventHandler eventHandler = readyChanged;
		EventHandler eventHandler2;
		do
		{
			eventHandler2 = eventHandler;
			EventHandler value = (EventHandler)Delegate.Remove(eventHandler2, handler);
			eventHandler = Interlocked.CompareExchange(ref readyChanged, value, eventHandler2);
		}
		while (eventHandler != eventHandler2);
	}

	/// <summary>
	/// Raises readyChanged only when CanStart differs from the previous value passed in.
	/// </summary>
	private void RaiseReadyChanged(bool previous)
	{
		if (CanStart() != previous)
		{
			DelegateHelper.RaiseEvent(this, readyChanged);
		}
	}

	/// <summary>
	/// The average frame duration reported by the broadcast session, or -1.0 when no broadcast
	/// session exists.
	/// </summary>
	public double GetBroadcastTime()
	{
		lock (syncRoot)
		{
			return broadcastSession?.GetAverageFrameDuration() ?? (-1.0);
		}
	}

	public bool IsBroadcasting => state.IsBroadcasting;

	/// <summary>
	/// Returns CanStopBroadcast. The combined state and the idle state's broadcastPrepared flag can
	/// make it true; the broadcasting-only state reports false.
	/// </summary>
	public bool CheckBroadcastingFlag()
	{
		return state.CanStopBroadcast();
	}

	/// <summary>
	/// Stores the stream and endpoint for the idle state's StartBroadcast, which builds the frame
	/// processor, the broadcast session and the engine. The broadcast itself starts later in
	/// ApplyBackgroundMarkers, and only the idle state accepts this call.
	/// </summary>
	public void OpenBroadcastStream(Stream stream, double frameRate, bool enabled, IStreamEndpoint endpoint)
	{
		try
		{
			this.broadcastStream = stream;
			this.streamEndpoint = endpoint;
		}
		catch (Exception ex)
		{
			Tracer.Warning(ex, EncryptedResourceLoader.GetString(382287714));
			throw new ApplicationException(string.Format(EncryptedResourceLoader.GetString(382287514), ex.Message), ex);
		}
		state.StartBroadcast(frameRate, enabled);
	}

	/// <summary>
	/// Needs the frame processor created by OpenBroadcastStream. Triangle i goes into slot i of the
	/// processor, then the tolerance is set, and finally the idle state starts the broadcast
	/// engine; an empty array sets no triangles but still starts the broadcast.
	/// </summary>
	public void ApplyBackgroundMarkers(IChronometer chronometer, Triangle[] triangles, float tolerance)
	{
		for (int i = 0; i < triangles.Length; i++)
		{
			Triangle triangle = triangles[i];
			frameProcessor.SetTriangle(i, triangle.Vertex1, triangle.Vertex2, triangle.Vertex3);
		}
		frameProcessor.SetTolerance(tolerance);
		// Only the idle state implements SetBroadcastChronometer. In any other state it throws
		// InvalidOperationException after the triangles and tolerance have already been applied.
		state.SetBroadcastChronometer(chronometer);
	}

	/// <summary>
	/// Counterpart of HandleRecordingFailure for the broadcast engine; failures after the broadcast
	/// has stopped are only logged.
	/// </summary>
	private void HandleBroadcastingFailure(Exception error)
	{
		bool completed = default(bool);
		Tracer.Warning(error, EncryptedResourceLoader.GetString(382287565));
		if (!IsBroadcasting)
		{
			return;
		}
		BroadcastingEventArgs broadcastingEventArgs = new BroadcastingEventArgs();
		try
		{
			// In the combined state this call also stops the recording before the broadcast.
			broadcastingEventArgs = state.GetBroadcastingArgs() ?? broadcastingEventArgs;
			completed = true;
			SetState(new IdleState(this));
		}
		catch (Exception ex)
		{
			Tracer.Warning(ex, EncryptedResourceLoader.GetString(382287570));
			completed = false;
		}
		if (sourceBundle != null && sourceBundle.GetGyroSources() != null)
		{
			Parallel.ForEach(sourceBundle.GetGyroSources(), (IGyroSource gyro) => gyro.InformAboutHalt());
		}
		broadcastingEventArgs.SetException(new ApplicationException(error.Message, error));
		broadcastingEventArgs.SetCompleted(completed);
		DelegateHelper.RaiseEvent(this, broadcastingFailed, broadcastingEventArgs);
	}

	/// <summary>
	/// CanPrepareRecording is true only in the idle state, so this works as the idle check.
	/// </summary>
	public bool IsStateIdle()
	{
		return state.CanPrepareRecording();
	}

	/// <summary>
	/// Saves the current mode only on the first call. A recording added to a running broadcast
	/// therefore keeps the original mode for RestoreLatencyMode.
	/// </summary>
	private void EnterLowLatencyMode()
	{
		if (!savedLatencyMode.HasValue)
		{
			savedLatencyMode = GCSettings.LatencyMode;
			// SustainedLowLatency asks the runtime to avoid blocking full collections while frames
			// are being written.
			GCSettings.LatencyMode = GCLatencyMode.SustainedLowLatency;
		}
	}

	/// <summary>
	/// Restores the saved mode once and clears it; a second call, or a call without an earlier
	/// Enter, does nothing.
	/// </summary>
	private void RestoreLatencyMode()
	{
		if (savedLatencyMode.HasValue)
		{
			GCSettings.LatencyMode = savedLatencyMode.Value;
			savedLatencyMode = null;
		}
	}

	/// <summary>
	/// Builds per-channel options at prepare time. A null descriptor gives null options, a depth
	/// channel gets DepthCompressionMethod and any other channel gets ColorCompressionMethod, all
	/// with the shared JpegQuality.
	/// </summary>
	private CompressionOptions CreateCompressionOptions(ChannelDescriptor channel)
	{
		if (channel == null)
		{
			return null;
		}
		return new CompressionOptions
		{
			CompressionMethod = (channel.IsDepth ? DepthCompressionMethod : ColorCompressionMethod),
			JpegQuality = JpegQuality
		};
	}

	/// <summary>
	/// recordingStarted is raised after a recording has switched into its running state.
	/// </summary>
	public void AddRecordingStarted(EventHandler<RecordingEventArgs> handler)
	{
		EventHandler<RecordingEventArgs> eventHandler = recordingStarted;
		EventHandler<RecordingEventArgs> eventHandler2;
		do
		{
			eventHandler2 = eventHandler;
			EventHandler<RecordingEventArgs> value = (EventHandler<RecordingEventArgs>)Delegate.Combine(eventHandler2, handler);
			eventHandler = Interlocked.CompareExchange(ref recordingStarted, value, eventHandler2);
		}
		while (eventHandler != eventHandler2);
	}

	public void RemoveRecordingStarted(EventHandler<RecordingEventArgs> handler)
	{
		EventHandler<RecordingEventArgs> eventHandler = recordingStarted;
		EventHandler<RecordingEventArgs> eventHandler2;
		do
		{
			eventHandler2 = eventHandler;
			EventHandler<RecordingEventArgs> value = (EventHandler<RecordingEventArgs>)Delegate.Remove(eventHandler2, handler);
			eventHandler = Interlocked.CompareExchange(ref recordingStarted, value, eventHandler2);
		}
		while (eventHandler != eventHandler2);
	}

	/// <summary>
	/// recordingProgress is raised by ReportProgress about once per progress Interval while
	/// recording.
	/// </summary>
	public void AddRecordingProgress(EventHandler<RecordingEventArgs> handler)
	{
		EventHandler<RecordingEventArgs> eventHandler = recordingProgress;
		EventHandler<RecordingEventArgs> eventHandler2;
		do
		{
			eventHandler2 = eventHandler;
			EventHandler<RecordingEventArgs> value = (EventHandler<RecordingEventArgs>)Delegate.Combine(eventHandler2, handler);
			eventHandler = Interlocked.CompareExchange(ref recordingProgress, value, eventHandler2);
		}
		while (eventHandler != eventHandler2);
	}

	public void RemoveRecordingProgress(EventHandler<RecordingEventArgs> handler)
	{
		EventHandler<RecordingEventArgs> eventHandler = recordingProgress;
		EventHandler<RecordingEventArgs> eventHandler2;
		do
		{
			eventHandler2 = eventHandler;
			EventHandler<RecordingEventArgs> value = (EventHandler<RecordingEventArgs>)Delegate.Remove(eventHandler2, handler);
			eventHandler = Interlocked.CompareExchange(ref recordingProgress, value, eventHandler2);
		}
		while (eventHandler != eventHandler2);
	}

	/// <summary>
	/// recordingStopped is raised by StopRecording with the final statistics.
	/// </summary>
	public void AddRecordingStopped(EventHandler<RecordingEventArgs> handler)
	{
		EventHandler<RecordingEventArgs> eventHandler = recordingStopped;
		EventHandler<RecordingEventArgs> eventHandler2;
		do
		{
			eventHandler2 = eventHandler;
			EventHandler<RecordingEventArgs> value = (EventHandler<RecordingEventArgs>)Delegate.Combine(eventHandler2, handler);
			eventHandler = Interlocked.CompareExchange(ref recordingStopped, value, eventHandler2);
		}
		while (eventHandler != eventHandler2);
	}

	public void RemoveRecordingStopped(EventHandler<RecordingEventArgs> handler)
	{
		EventHandler<RecordingEventArgs> eventHandler = recordingStopped;
		EventHandler<RecordingEventArgs> eventHandler2;
		do
		{
			eventHandler2 = eventHandler;
			EventHandler<RecordingEventArgs> value = (EventHandler<RecordingEventArgs>)Delegate.Remove(eventHandler2, handler);
			eventHandler = Interlocked.CompareExchange(ref recordingStopped, value, eventHandler2);
		}
		while (eventHandler != eventHandler2);
	}

	/// <summary>
	/// recordingFailed is raised by HandleRecordingFailure with the error attached.
	/// </summary>
	public void AddRecordingFailed(EventHandler<RecordingEventArgs> handler)
	{
		EventHandler<RecordingEventArgs> eventHandler = recordingFailed;
		EventHandler<RecordingEventArgs> eventHandler2;
		do
		{
			eventHandler2 = eventHandler;
			EventHandler<RecordingEventArgs> value = (EventHandler<RecordingEventArgs>)Delegate.Combine(eventHandler2, handler);
			eventHandler = Interlocked.CompareExchange(ref recordingFailed, value, eventHandler2);
		}
		while (eventHandler != eventHandler2);
	}

	public void RemoveRecordingFailed(EventHandler<RecordingEventArgs> handler)
	{
		EventHandler<RecordingEventArgs> eventHandler = recordingFailed;
		EventHandler<RecordingEventArgs> eventHandler2;
		do
		{
			eventHandler2 = eventHandler;
			EventHandler<RecordingEventArgs> value = (EventHandler<RecordingEventArgs>)Delegate.Remove(eventHandler2, handler);
			eventHandler = Interlocked.CompareExchange(ref recordingFailed, value, eventHandler2);
		}
		while (eventHandler != eventHandler2);
	}

	/// <summary>
	/// Copies the active recorder's figures into event arguments, or returns null when there is no
	/// recorder. ReportProgress and the stop paths call it while holding syncRoot.
	/// </summary>
	private RecordingEventArgs CreateRecordingEventArgs()
	{
		// When a recording runs inside a broadcast, the broadcast session owns the recorder, so
		// its Recorder takes priority over frameRecorder.
		CompositeFrameRecorder compositeFrameRecorder = ((broadcastSession == null) ? frameRecorder : broadcastSession.Recorder);
		if (compositeFrameRecorder == null)
		{
			return null;
		}
		long writingByteRate = compositeFrameRecorder.GetByteRate();
		double writeBufferOccupancy = compositeFrameRecorder.GetReadyFrameRatio();
		RecordingEventArgs recordingEventArgs = new RecordingEventArgs();
		// -1 marks the two values as unknown; ReportProgress later overwrites them with the free
		// space and seconds left.
		recordingEventArgs.SetBytesWritten(-1L);
		recordingEventArgs.SetBytesQueued(-1L);
		recordingEventArgs.FileName = fileName;
		recordingEventArgs.FileSize = compositeFrameRecorder.GetFrameIndex();
		recordingEventArgs.SetTimestamp(compositeFrameRecorder.GetStartTime());
		recordingEventArgs.Duration = compositeFrameRecorder.Elapsed;
		recordingEventArgs.SetFrameCount(compositeFrameRecorder.GetLastProcessResult());
		recordingEventArgs.WriteBufferOccupancy = writeBufferOccupancy;
		recordingEventArgs.WritingByteRate = writingByteRate;
		return recordingEventArgs;
	}

	/// <summary>
	/// The broadcasting event pairs below use the same lock-free loop; broadcastingStarted is
	/// raised when the broadcast engine starts.
	/// </summary>
	public void AddBroadcastingStarted(EventHandler<BroadcastingEventArgs> handler)
	{
		EventHandler<BroadcastingEventArgs> eventHandler = broadcastingStarted;
		EventHandler<BroadcastingEventArgs> eventHandler2;
		do
		{
			eventHandler2 = eventHandler;
			EventHandler<BroadcastingEventArgs> value = (EventHandler<BroadcastingEventArgs>)Delegate.Combine(eventHandler2, handler);
			eventHandler = Interlocked.CompareExchange(ref broadcastingStarted, value, eventHandler2);
		}
		while (eventHandler != eventHandler2);
	}

	public void RemoveBroadcastingStarted(EventHandler<BroadcastingEventArgs> handler)
	{
		EventHandler<BroadcastingEventArgs> eventHandler = broadcastingStarted;
		EventHandler<BroadcastingEventArgs> eventHandler2;
		do
		{
			eventHandler2 = eventHandler;
			EventHandler<BroadcastingEventArgs> value = (EventHandler<BroadcastingEventArgs>)Delegate.Remove(eventHandler2, handler);
			eventHandler = Interlocked.CompareExchange(ref broadcastingStarted, value, eventHandler2);
		}
		while (eventHandler != eventHandler2);
	}

	public void AddBroadcastingStopped(EventHandler<BroadcastingEventArgs> handler)
	{
		EventHandler<BroadcastingEventArgs> eventHandler = broadcastingStopped;
		EventHandler<BroadcastingEventArgs> eventHandler2;
		do
		{
			eventHandler2 = eventHandler;
			EventHandler<BroadcastingEventArgs> value = (EventHandler<BroadcastingEventArgs>)Delegate.Combine(eventHandler2, handler);
			eventHandler = Interlocked.CompareExchange(ref broadcastingStopped, value, eventHandler2);
		}
		while (eventHandler != eventHandler2);
	}

	public void RemoveBroadcastingStopped(EventHandler<BroadcastingEventArgs> handler)
	{
		EventHandler<BroadcastingEventArgs> eventHandler = broadcastingStopped;
		EventHandler<BroadcastingEventArgs> eventHandler2;
		do
		{
			eventHandler2 = eventHandler;
			EventHandler<BroadcastingEventArgs> value = (EventHandler<BroadcastingEventArgs>)Delegate.Remove(eventHandler2, handler);
			eventHandler = Interlocked.CompareExchange(ref broadcastingStopped, value, eventHandler2);
		}
		while (eventHandler != eventHandler2);
	}

	public void AddBroadcastingFailed(EventHandler<BroadcastingEventArgs> handler)
	{
		EventHandler<BroadcastingEventArgs> eventHandler = broadcastingFailed;
		EventHandler<BroadcastingEventArgs> eventHandler2;
		do
		{
			eventHandler2 = eventHandler;
			EventHandler<BroadcastingEventArgs> value = (EventHandler<BroadcastingEventArgs>)Delegate.Combine(eventHandler2, handler);
			eventHandler = Interlocked.CompareExchange(ref broadcastingFailed, value, eventHandler2);
		}
		while (eventHandler != eventHandler2);
	}

	public void RemoveBroadcastingFailed(EventHandler<BroadcastingEventArgs> handler)
	{
		EventHandler<BroadcastingEventArgs> eventHandler = broadcastingFailed;
		EventHandler<BroadcastingEventArgs> eventHandler2;
		do
		{
			eventHandler2 = eventHandler;
			EventHandler<BroadcastingEventArgs> value = (EventHandler<BroadcastingEventArgs>)Delegate.Remove(eventHandler2, handler);
			eventHandler = Interlocked.CompareExchange(ref broadcastingFailed, value, eventHandler2);
		}
		while (eventHandler != eventHandler2);
	}

	/// <summary>
	/// Requires a non-null engine; its one caller invokes it right after stopping a running engine.
	/// </summary>
	private BroadcastingEventArgs CreateBroadcastingEventArgs()
	{
		BroadcastingEventArgs broadcastingEventArgs = new BroadcastingEventArgs();
		broadcastingEventArgs.SetTimestamp(engine.GetStartTime());
		broadcastingEventArgs.Duration = engine.Elapsed;
		return broadcastingEventArgs;
	}

	public string CombineWithDirectory(string name)
	{
		return Path.Combine(GetTargetDirectory(), name);
	}

	/// <summary>
	/// Accepts any string without validation; HasValidDestinationPath and GetTargetDirectory decide
	/// later whether the path is usable.
	/// </summary>
	public string DestinationFileName
	{
		get
		{
			return destinationFileName;
		}
		set
		{
			destinationFileName = value;
		}
	}

	/// <summary>
	/// Uses the directory of the resolved destination when it is usable, else the documents folder;
	/// Path.GetFullPath resolves a relative destination against the current working directory.
	/// </summary>
	public string GetTargetDirectory()
	{
		if (HasValidDestinationPath())
		{
			return Path.GetDirectoryName(Path.GetFullPath(GetResolvedFileName()));
		}
		return DocumentsFolder;
	}

	/// <summary>
	/// Keeps the current file name part, placeholder included, and moves it into the given
	/// directory; an unusable destination is replaced by the default file name.
	/// </summary>
	public void SetDestinationDirectory(string directory)
	{
		string fileName = DefaultFileName;
		if (HasValidDestinationPath())
		{
			char[] trimChars = new char[2]
			{
				Path.DirectorySeparatorChar,
				Path.AltDirectorySeparatorChar
			};
			// The directory length is taken from the resolved name but the substring from the
			// unresolved one. These line up because the substitution only happens after the last
			// separator, so the directory part is the same in both.
			string directoryName = Path.GetDirectoryName(GetResolvedFileName()).TrimEnd(trimChars);
			// For example, C:\Rec\take.ext gives directory C:\Rec of length 6 and start index 7,
			// leaving take.ext; C:\take.ext gives C:\ trimmed to C:, so the start index is 3.
			int startIndex = ((directoryName.Length <= 0) ? 0 : (directoryName.Length + 1));
			fileName = DestinationFileName.Substring(startIndex);
		}
		char[] trimChars2 = new char[2]
		{
			Path.DirectorySeparatorChar,
			Path.AltDirectorySeparatorChar
		};
		// Trailing separators on the new directory are trimmed so that exactly one separator joins
		// it to the name; for example, D:\Out\ gives D:\Out\take.ext.
		DestinationFileName = directory.TrimEnd(trimChars2) + Path.DirectorySeparatorChar + fileName;
	}

	/// <summary>
	/// Usable means non-empty, free of invalid path characters after resolution, and accepted by
	/// the FileInfo constructor; any exception from FileInfo makes it false.
	/// </summary>
	public bool HasValidDestinationPath()
	{
		if (string.IsNullOrEmpty(DestinationFileName))
		{
			return false;
		}
		string resolvedFileName = GetResolvedFileName();
		if (resolvedFileName.IndexOfAny(Path.GetInvalidPathChars()) < 0)
		{
			try
			{
				new FileInfo(resolvedFileName);
				return true;
			}
			catch (Exception)
			{
			}
		}
		return false;
	}

	/// <summary>
	/// Replaces each case-insensitive occurrence of the base name in the file name part with the
	/// current local time, formatted by a resource format string. Directories are left alone, and a
	/// null destination returns null.
	/// </summary>
	public string GetResolvedFileName()
	{
		string destination = DestinationFileName;
		if (destination == null)
		{
			return null;
		}
		int nameStart = destination.LastIndexOfAny(new char[2]
		{
			Path.DirectorySeparatorChar,
			Path.AltDirectorySeparatorChar
		});
		// The file name starts one past the last separator of either kind, or at 0 when there is
		// none; for C:\Videos\name.ext this is 10.
		nameStart = ((nameStart >= 0) ? (nameStart + 1) : 0);
		// The count of int.MaxValue allows all matches, and startat limits matching to the file
		// name. A name without the base name comes back unchanged, which the stop paths use to
		// spot a fixed file name.
		return BaseNamePattern.Replace(destination, DateTime.Now.ToString(EncryptedResourceLoader.GetString(382287600)), int.MaxValue, nameStart);
	}

	/// <summary>
	/// Puts the default file name, with its placeholder, back into the current target directory.
	/// </summary>
	private void ResetDestinationFileName()
	{
		char c = Path.DirectorySeparatorChar;
		DestinationFileName = GetTargetDirectory().TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + c + DefaultFileName;
	}

	private bool IsProgressStopped()
	{
		lock (syncRoot)
		{
			return progressStopped;
		}
	}

	private void SetProgressStopped(bool value)
	{
		lock (syncRoot)
		{
			progressStopped = value;
		}
	}

	/// <summary>
	/// Stop notification from the recorder or the broadcast session. It ends the progress loop,
	/// then asks the progress invoker to run ReportProgress.
	/// </summary>
	private void OnRecorderStopped(object sender, EventArgs e)
	{
		SetProgressStopped(true);
		progressInvoker.Invoke();
	}

	/// <summary>
	/// Status notification from the broadcast session. It forwards to the progress invoker without
	/// stopping the loop.
	/// </summary>
	private void OnStatusUpdated(object sender, EventArgs e)
	{
		progressInvoker.Invoke();
	}

	/// <summary>
	/// Runs UpdateProgressLoop as a continuation once the invoker's Interval has passed; this call
	/// returns at once.
	/// </summary>
	private void ScheduleProgressUpdate()
	{
		Task.Delay(progressInvoker.Interval).ContinueWith(OnProgressDelayElapsed);
	}

	/// <summary>
	/// Each pass reports and then schedules the next one, so the loop repeats every Interval until
	/// progressStopped is set; the first pass that finds the flag set ends the loop.
	/// </summary>
	private void UpdateProgressLoop()
	{
		if (!IsProgressStopped())
		{
			ReportProgress();
			ScheduleProgressUpdate();
		}
	}

	/// <summary>
	/// Works only while recording. It copies the path, rate and event arguments under the lock,
	/// queries the disk outside it, raises recordingProgress, then checks the space limits.
	/// </summary>
	private void ReportProgress()
	{
		if (!IsRecording)
		{
			return;
		}
		string path;
		long rate;
		RecordingEventArgs recordingEventArgs;
		lock (syncRoot)
		{
			path = fileName;
			// The value from engine.GetSessionTimestamp is passed to GetDiskSpace as the rate that
			// the free space is divided by.
			rate = engine.GetSessionTimestamp();
			recordingEventArgs = CreateRecordingEventArgs();
		}
		GetDiskSpace(path, rate, out var freeSpace, out var secondsLeft);
		if (recordingEventArgs != null)
		{
			// Free space goes into the BytesWritten slot and seconds left into BytesQueued,
			// replacing the -1 values set by CreateRecordingEventArgs.
			recordingEventArgs.SetBytesWritten(freeSpace);
			recordingEventArgs.SetBytesQueued(secondsLeft);
			DelegateHelper.RaiseEvent(this, recordingProgress, recordingEventArgs);
		}
		// Runs even when no arguments were created, so the space limits still apply.
		CheckDiskSpace(freeSpace, secondsLeft);
	}

	/// <summary>
	/// Both outputs start at -1, meaning unknown. Free space is read only when the path root starts
	/// with a drive letter, and any DriveInfo error leaves it at -1; seconds left needs a known
	/// free space and a positive rate.
	/// </summary>
	private void GetDiskSpace(string path, long rate, out long freeSpace, out long secondsLeft)
	{
		freeSpace = (secondsLeft = -1L);
		// A UNC or relative path has no letter at its root, so the free space stays at -1.
		char driveLetter = Path.GetPathRoot(path).FirstOrDefault();
		if (char.IsLetter(driveLetter))
		{
			try
			{
				DriveInfo driveInfo = new DriveInfo(driveLetter.ToString());
				freeSpace = driveInfo.AvailableFreeSpace;
			}
			catch
			{
			}
		}
		if (freeSpace >= 0 && rate > 0)
		{
			// Integer division: 62914560 free bytes at a rate of 20000000 gives 3.
			secondsLeft = freeSpace / rate;
		}
	}

	/// <summary>
	/// Fails the engine when the known free space is under 52428800 bytes or the known seconds left
	/// are under 5; -1 values never trigger it. In the example above, 3 seconds left fails the
	/// recording even though 60 MiB is above the byte limit.
	/// </summary>
	private void CheckDiskSpace(long freeSpace, long secondsLeft)
	{
		bool lowSpace = false;
		lock (syncRoot)
		{
			if (freeSpace >= 0 && freeSpace < 52428800)
			{
				lowSpace = true;
			}
			else if (secondsLeft >= 0 && secondsLeft < 5)
			{
				lowSpace = true;
			}
			if (lowSpace && IsRecording)
			{
				// Failing the engine is how a low-disk stop happens; it is done under syncRoot
				// with the localized low-space message.
				engine.Fail(LocalizedStrings3.LocalizedText045());
			}
		}
	}

	/// <summary>
	/// Takes no lock itself; the state classes call it while they hold syncRoot.
	/// </summary>
	private void SetState(IRecorderControl newState)
	{
		state = newState;
	}

	private void OnProgressDelayElapsed(Task task)
	{
		UpdateProgressLoop();
	}

	/// <summary>
	/// Active while a recording runs alone. Its flags block new prepares and starts and allow only
	/// stopping the recording; StopRecording also borrows its GetRecordingArgs to discard a
	/// prepared recording.
	/// </summary>
	private sealed class RecordingOnlyState : IRecorderControl
	{
		private RecordingSession3 owner;

		public RecordingOnlyState(RecordingSession3 owner)
		{
			this.owner = owner;
		}

		public RecordingHandle GetRecordingHandle()
		{
			return RecordingHandle.Recording;
		}

		public bool CanPrepareRecording()
		{
			return false;
		}

		public bool CanStartRecording()
		{
			return false;
		}

		public bool IsRecording
		{
			get
			{
				return true;
			}
		}

		public bool CanStopRecording()
		{
			return true;
		}

		/// <summary>
		/// Stops the engine and builds the final arguments if the engine runs; otherwise it closes
		/// a prepared file. The finally block resets to idle in every case, so a failed Stop still
		/// releases the engine, recorder, file and latency mode before the exception propagates.
		/// </summary>
		public RecordingEventArgs GetRecordingArgs()
		{
			RecordingEventArgs args = null;
			lock (owner.syncRoot)
			{
				try
				{
					// A running engine means the recording was started; otherwise it was only
					// prepared.
					if (owner.engine != null && owner.engine.IsRunning())
					{
						RecordingSession3.Tracer.Information(EncryptedResourceLoader.GetString(382283994));
						owner.engine.Stop();
						RecordingSession3.Tracer.Information(EncryptedResourceLoader.GetString(382284001), owner.engine.GetSessionState() + 1);
						args = owner.CreateRecordingEventArgs();
						if (args != null)
						{
							// frameRecorder exists on this path because the idle prepare created
							// it.
							args.Statistics = owner.frameRecorder.GetStatistics();
							args.SetCompleted(true);
						}
					}
					else if (owner.fileStream != null)
					{
						owner.fileStream.Close();
						// The unstarted file is deleted when there is no engine or the engine
						// reports a negative session state; otherwise the closed file stays on
						// disk.
						if (owner.engine == null || owner.engine.GetSessionState() < 0)
						{
							File.Delete(owner.fileName);
						}
					}
				}
				finally
				{
					// Clearing these fields lets the next prepare start from scratch and makes
					// GetRecordingStart return null.
					owner.engine = null;
					owner.frameRecorder = null;
					owner.fileName = null;
					owner.fileStream = null;
					owner.SetState(new IdleState(owner));
					// Undoes the EnterLowLatencyMode call made by the prepare.
					owner.RestoreLatencyMode();
					// Rendering goes back to Best, reversing the Good rate set at prepare, before
					// the bundle is disposed.
					owner.GetSourceBundle().ApplyRenderingRate(RenderingRate.Best);
					owner.GetSourceBundle().Dispose();
					// Equal names mean the destination had no base-name placeholder. It is then
					// reset to the default name, so the next recording does not reuse the same
					// fixed file.
					if (owner.GetResolvedFileName() == owner.DestinationFileName)
					{
						owner.ResetDestinationFileName();
					}
					// Passing false raises each event when the new idle state reports true, that
					// is, when the bundle and frame sources are still set.
					owner.RaiseRecordingStateChanged(false);
					owner.RaiseReadyChanged(false);
				}
			}
			return args;
		}

		public bool CanStartBroadcast()
		{
			return false;
		}

		public bool IsBroadcasting
		{
			get
			{
				return false;
			}
		}

		public bool CanStopBroadcast()
		{
			return false;
		}

		// Not valid in this state: callers check the Can* flags first.
		public void PrepareRecording(string filePath, double frameRate, CaptureOptions options, string metadata) => throw new InvalidOperationException();
		public void StartRecording(IChronometer chronometer) => throw new InvalidOperationException();
		public void StartBroadcast(double frameRate, bool enabled) => throw new InvalidOperationException();
		public void SetBroadcastChronometer(IChronometer chronometer) => throw new InvalidOperationException();
		public BroadcastingEventArgs GetBroadcastingArgs() => throw new InvalidOperationException();
	}

	/// <summary>
	/// Active when a recording has been added on top of a running broadcast; the recorder and the
	/// broadcast share the broadcast engine.
	/// </summary>
	private sealed class RecordingAndBroadcastingState : SessionStateBase, IRecorderControl
	{
		public RecordingAndBroadcastingState(RecordingSession3 owner)
			: base(owner)
		{
		}

		public RecordingHandle GetRecordingHandle()
		{
			return RecordingHandle.RecordingAndBroadcasting;
		}

		public bool CanPrepareRecording()
		{
			return false;
		}

		public bool CanStartRecording()
		{
			return false;
		}

		public bool IsRecording
		{
			get
			{
				return true;
			}
		}

		public bool CanStopRecording()
		{
			return true;
		}

		/// <summary>
		/// Ends only the recording: the broadcast session's recorder is deactivated while the
		/// engine keeps broadcasting, and the state falls back to broadcasting-only.
		/// </summary>
		public RecordingEventArgs GetRecordingArgs()
		{
			RecordingEventArgs args = null;
			lock (owner.syncRoot)
			{
				try
				{
					if (owner.engine != null && owner.engine.IsRunning())
					{
						RecordingSession3.Tracer.Information(EncryptedResourceLoader.GetString(382283994));
						// Deactivate is used here instead of engine.Stop, so the broadcast
						// continues.
						owner.broadcastSession.Deactivate();
						RecordingSession3.Tracer.Information(EncryptedResourceLoader.GetString(382284001), owner.engine.GetSessionState() + 1);
						args = owner.CreateRecordingEventArgs();
						if (args != null)
						{
							// Statistics come from the broadcast session's recorder, because this
							// path does not set frameRecorder.
							args.Statistics = owner.broadcastSession.Recorder.GetStatistics();
							args.SetCompleted(true);
						}
					}
					else if (owner.fileStream != null)
					{
						owner.fileStream.Close();
						// Without a running engine, the file is deleted when there is no engine or
						// the recorder's last process result is negative.
						if (owner.engine == null || owner.broadcastSession.Recorder.GetLastProcessResult() < 0)
						{
							File.Delete(owner.fileName);
						}
					}
				}
				finally
				{
					// Unlike the recording-only stop, this leaves the engine, latency mode and
					// rendering rate in place for the broadcast that keeps running.
					owner.fileStream = null;
					// A new broadcasting-only state starts with recordingPrepared false, so
					// CheckRecordingFlag stays false until the next prepare.
					owner.SetState(new BroadcastingOnlyState(owner));
					owner.GetSourceBundle().Dispose();
					if (owner.GetResolvedFileName() == owner.DestinationFileName)
					{
						owner.ResetDestinationFileName();
					}
					owner.RaiseRecordingStateChanged(false);
					owner.RaiseReadyChanged(false);
				}
			}
			return args;
		}

		public bool CanStartBroadcast()
		{
			return false;
		}

		public bool IsBroadcasting
		{
			get
			{
				return true;
			}
		}

		public bool CanStopBroadcast()
		{
			return true;
		}

		// Not valid in this state: callers check the Can* flags first.
		public void PrepareRecording(string filePath, double frameRate, CaptureOptions options, string metadata) => throw new InvalidOperationException();
		public void StartRecording(IChronometer chronometer) => throw new InvalidOperationException();
		public void StartBroadcast(double frameRate, bool enabled) => throw new InvalidOperationException();
		public void SetBroadcastChronometer(IChronometer chronometer) => throw new InvalidOperationException();

		/// <summary>
		/// Stops the recording part first, which switches the state to broadcasting-only, and then
		/// runs the shared broadcast stop.
		/// </summary>
		public override BroadcastingEventArgs GetBroadcastingArgs()
		{
			GetRecordingArgs();
			return base.GetBroadcastingArgs();
		}
	}

	/// <summary>
	/// The broadcast stop shared by the broadcasting-only and combined states.
	/// </summary>
	private abstract class SessionStateBase
	{
		protected RecordingSession3 owner;

		public SessionStateBase(RecordingSession3 owner)
		{
			this.owner = owner;
		}

		/// <summary>
		/// Stops a running engine and reports completion, or else closes a stream that was opened
		/// but never started. The finally block tears down each broadcast object and returns to
		/// idle either way.
		/// </summary>
		public virtual BroadcastingEventArgs GetBroadcastingArgs()
		{
			BroadcastingEventArgs args = null;
			lock (owner.syncRoot)
			{
				try
				{
					if (owner.engine != null && owner.engine.IsRunning())
					{
						RecordingSession3.Tracer.Information(EncryptedResourceLoader.GetString(382284305));
						owner.engine.Stop();
						RecordingSession3.Tracer.Information(EncryptedResourceLoader.GetString(382284341), owner.engine.GetSessionState() + 1);
						args = owner.CreateBroadcastingEventArgs();
						args.SetCompleted(true);
					}
					else if (owner.broadcastStream != null)
					{
						owner.broadcastStream.Close();
					}
				}
				finally
				{
					// Teardown order: processor, stream, engine and session, then the idle state,
					// the latency mode and the rendering rate.
					DisposableHelper.SafeDispose(owner.frameProcessor);
					owner.broadcastStream = null;
					owner.engine = null;
					owner.broadcastSession = null;
					owner.SetState(new IdleState(owner));
					owner.RestoreLatencyMode();
					owner.GetSourceBundle().ApplyRenderingRate(RenderingRate.Best);
					owner.GetSourceBundle().Dispose();
					// Passing false raises readyChanged when the new idle state can start again.
					owner.RaiseReadyChanged(false);
				}
			}
			return args;
		}
	}

	/// <summary>
	/// Active while a broadcast runs without a recording; in this state a recording can be prepared
	/// and started inside the broadcast session.
	/// </summary>
	private sealed class BroadcastingOnlyState : SessionStateBase, IRecorderControl
	{
		/// <summary>
		/// Set by a successful PrepareRecording in this state and read by CheckRecordingFlag.
		/// </summary>
		private bool recordingPrepared;

		public BroadcastingOnlyState(RecordingSession3 owner)
			: base(owner)
		{
		}

		public RecordingHandle GetRecordingHandle()
		{
			return RecordingHandle.Broadcasting;
		}

		public bool CanPrepareRecording()
		{
			return false;
		}

		public bool CanStartRecording()
		{
			return true;
		}

		public bool IsRecording
		{
			get
			{
				return false;
			}
		}

		public bool CanStopRecording()
		{
			lock (owner.syncRoot)
			{
				return recordingPrepared;
			}
		}

		/// <summary>
		/// Opens the file and asks the broadcast session to create a recorder on it with the same
		/// sources and options as the idle path, without building a second engine.
		/// </summary>
		public void PrepareRecording(string filePath, double frameRate, CaptureOptions options, string metadata)
		{
			TraceWriter traceWriter = RecordingSession3.Tracer;
			traceWriter.Information(EncryptedResourceLoader.GetString(382283805));
			lock (owner.syncRoot)
			{
				// Rendering is lowered to Good for the capture; the broadcast stop sets Best
				// again.
				owner.GetSourceBundle().ApplyRenderingRate(RenderingRate.Good);
				// File errors come out here as the ApplicationException from OpenRecordingFile,
				// before the try below is entered.
				owner.OpenRecordingFile(filePath);
				try
				{
					// The broadcast has already entered low latency, so this call keeps the
					// original saved mode.
					owner.EnterLowLatencyMode();
					traceWriter.Information(EncryptedResourceLoader.GetString(382283813));
					// Compression options come from the first video mode's primary and secondary
					// channel descriptors; a null descriptor gives null options.
					owner.broadcastSession.CreateRecorder(owner.fileStream, owner.GetSourceBundle().VideoMode, frameRate,
						owner.GetSourceBundle().GetVideoSources(), owner.GetSourceBundle().GetVideoRotations(), owner.GetSourceBundle().GetGyroSources(), owner.GetSourceBundle().GetSoundSource(),
						owner.GetFrameSources(), owner.CreateCompressionOptions(owner.GetSourceBundle().VideoMode.First().PrimaryChannelDescriptor),
						owner.CreateCompressionOptions(owner.GetSourceBundle().VideoMode.First().SecondaryChannelDescriptor), options, metadata);
					this.recordingPrepared = true;
					traceWriter.Information(EncryptedResourceLoader.GetString(382283846), owner.GetSourceBundle().GetVideoSources().Count(),
						owner.GetSourceBundle().VideoMode, owner.GetSourceBundle().GetGyroSources().Count(),
						owner.GetSourceBundle().GetSoundSource() != null ? owner.GetSourceBundle().GetSoundMode().ToString() : EncryptedResourceLoader.GetString(382284748), owner.ColorCompressionMethod,
						owner.JpegQuality, owner.DepthCompressionMethod);
				}
				catch (InvalidOperationException ex)
				{
					traceWriter.Warning(ex, EncryptedResourceLoader.GetString(382284767));
					// An InvalidOperationException has its message placed in the resource text;
					// any other failure gets a fixed message. Both keep the original as the inner
					// exception.
					throw new ApplicationException(string.Format(EncryptedResourceLoader.GetString(382284793), ex.Message), ex);
				}
				catch (Exception ex)
				{
					traceWriter.Warning(ex, EncryptedResourceLoader.GetString(382284767));
					throw new ApplicationException(EncryptedResourceLoader.GetString(382284580), ex);
				}

				// Reached only after success, which re-arms the progress loop for the coming
				// recording.
				owner.SetProgressStopped(false);
			}

			traceWriter.Information(EncryptedResourceLoader.GetString(382284629));
		}

		/// <summary>
		/// Switches to the combined state and activates the broadcast session's recorder with the
		/// chronometer, then raises events outside the lock and starts the progress loop.
		/// </summary>
		public void StartRecording(IChronometer chronometer = null)
		{
			TraceWriter traceWriter = RecordingSession3.Tracer;
			traceWriter.Information(EncryptedResourceLoader.GetString(382284668));
			try
			{
				RecordingEventArgs args;
				lock (owner.syncRoot)
				{
					owner.GetSourceBundle().Dispose();
					// The switch comes before Activate, so IsRecording is already true while
					// activation runs.
					owner.SetState(new RecordingAndBroadcastingState(owner));
					owner.broadcastSession.Activate(chronometer);
					args = new RecordingEventArgs
					{
						FileName = owner.fileName
					};
					args.SetBytesWritten(-1L);
					args.SetBytesQueued(-1L);
				}

				// Passing true raises each event when the combined state reports false, which it
				// does for both checks.
				owner.RaiseRecordingStateChanged(true);
				owner.RaiseReadyChanged(true);

				DelegateHelper.RaiseEvent(this, owner.recordingStarted, args);

				// Starts the once-per-Interval progress reports for the new recording.
				owner.ScheduleProgressUpdate();

				traceWriter.Information(EncryptedResourceLoader.GetString(382284419));
			}
			catch (InvalidOperationException ex)
			{
				traceWriter.Warning(ex, EncryptedResourceLoader.GetString(382284459));
				throw new ApplicationException(string.Format(EncryptedResourceLoader.GetString(382284492), ex.Message), ex);
			}
			catch (Exception ex)
			{
				traceWriter.Warning(ex, EncryptedResourceLoader.GetString(382284459));
				throw new ApplicationException(EncryptedResourceLoader.GetString(382284540), ex);
			}
		}

		public bool CanStartBroadcast()
		{
			return false;
		}

		public bool IsBroadcasting
		{
			get
			{
				return true;
			}
		}

		public bool CanStopBroadcast()
		{
			return false;
		}

		// Not valid in this state: callers check the Can* flags first.
		public RecordingEventArgs GetRecordingArgs() => throw new InvalidOperationException();
		public void StartBroadcast(double frameRate, bool enabled) => throw new InvalidOperationException();
		public void SetBroadcastChronometer(IChronometer chronometer) => throw new InvalidOperationException();
	}

	/// <summary>
	/// The starting state, which the recording-only stop and the broadcast stop return to. It
	/// builds the recorder, the broadcast session and both kinds of engine.
	/// </summary>
	private sealed class IdleState : IRecorderControl
	{
		private readonly RecordingSession3 owner;
		/// <summary>
		/// Shared by the recorder and the broadcast session that this state builds.
		/// </summary>
		private readonly SourceFactory sourceFactory;
		/// <summary>
		/// Set by PrepareRecording and by StartBroadcast; lets StopRecording discard a preparation
		/// that was never started.
		/// </summary>
		private bool recordingPrepared;
		/// <summary>
		/// Set by StartBroadcast. It lets StopBroadcasting discard a prepared broadcast and keeps
		/// StopRecording from discarding it.
		/// </summary>
		private bool broadcastPrepared;

		public IdleState(RecordingSession3 owner)
		{
			this.owner = owner;
			this.sourceFactory = new SourceFactory(ServiceLocator.GetRequiredService<IEncoderProvider>());
		}

		public RecordingHandle GetRecordingHandle()
		{
			return RecordingHandle.Idle;
		}

		public bool CanPrepareRecording()
		{
			return true;
		}

		public bool CanStartRecording()
		{
			lock (owner.syncRoot)
			{
				return (owner.GetSourceBundle() != null) && owner.GetFrameSources() != null;
			}
		}

		public bool IsRecording
		{
			get
			{
				return false;
			}
		}

		public bool CanStopRecording()
		{
			lock (owner.syncRoot)
			{
				return recordingPrepared;
			}
		}

		/// <summary>
		/// Creates the frame recorder on the opened file and a recording engine over it; nothing is
		/// captured until StartRecording.
		/// </summary>
		public void PrepareRecording(string filePath, double frameRate, CaptureOptions options, string metadata)
		{
			TraceWriter traceWriter = RecordingSession3.Tracer;
			traceWriter.Information(EncryptedResourceLoader.GetString(382283805));

			lock (owner.syncRoot)
			{
				// Rendering is lowered to Good here and set back to Best by the recording-only
				// stop.
				owner.GetSourceBundle().ApplyRenderingRate(RenderingRate.Good);

				owner.OpenRecordingFile(filePath);
				try
				{
					owner.EnterLowLatencyMode();
					traceWriter.Information(EncryptedResourceLoader.GetString(382283813));
					// Compression options come from the first video mode's primary and secondary
					// channel descriptors.
					owner.frameRecorder = new CompositeFrameRecorder(owner.fileStream, owner.GetSourceBundle().VideoMode, frameRate, sourceFactory,
						owner.GetSourceBundle().GetVideoSources(), owner.GetSourceBundle().GetVideoRotations(), owner.GetSourceBundle().GetGyroSources(), owner.GetSourceBundle().GetSoundSource(),
						owner.GetFrameSources(), owner.CreateCompressionOptions(owner.GetSourceBundle().VideoMode.First().PrimaryChannelDescriptor),
						owner.CreateCompressionOptions(owner.GetSourceBundle().VideoMode.First().SecondaryChannelDescriptor), options, metadata);
					MainEngine recordingEngine = new MainEngine(owner.frameRecorder, owner.GetSourceBundle().VideoMode, frameRate,
						owner.GetSourceBundle().GetVideoSources(), owner.GetSourceBundle().GetGyroSources(), owner.GetSourceBundle().GetSoundSource(), owner.GetFrameSources());
					// Engine errors reach HandleRecordingFailure through OnRecordingError for as
					// long as the engine lives, even after this state object has been replaced.
					recordingEngine.ErrorHandler = OnRecordingError;
					owner.engine = recordingEngine;
					// The recorder's status notification ends the progress loop through
					// OnRecorderStopped.
					owner.frameRecorder.AddStatusHandler(owner.OnRecorderStopped);
					this.recordingPrepared = true;
					traceWriter.Information(EncryptedResourceLoader.GetString(382283846), owner.GetSourceBundle().GetVideoSources().Count(),
						owner.GetSourceBundle().VideoMode, owner.GetSourceBundle().GetGyroSources().Count(),
						owner.GetSourceBundle().GetSoundSource() != null ? owner.GetSourceBundle().GetSoundMode().ToString() : EncryptedResourceLoader.GetString(382284748), owner.ColorCompressionMethod,
						owner.JpegQuality, owner.DepthCompressionMethod);
				}
				catch (InvalidOperationException ex)
				{
					traceWriter.Warning(ex, EncryptedResourceLoader.GetString(382284767));
					throw new ApplicationException(string.Format(EncryptedResourceLoader.GetString(382284793), ex.Message), ex);
				}
				catch (Exception ex)
				{
					traceWriter.Warning(ex, EncryptedResourceLoader.GetString(382284767));
					throw new ApplicationException(EncryptedResourceLoader.GetString(382284580), ex);
				}

				// Only a successful prepare clears the stop flag; a failure leaves the loop state
				// unchanged.
				owner.SetProgressStopped(false);
			}

			traceWriter.Information(EncryptedResourceLoader.GetString(382284629));
		}

		/// <summary>
		/// Switches to the recording-only state, then starts the prepared engine with the
		/// chronometer, which may be null.
		/// </summary>
		public void StartRecording(IChronometer chronometer = null)
		{
			TraceWriter traceWriter = RecordingSession3.Tracer;
			traceWriter.Information(EncryptedResourceLoader.GetString(382284668));
			try
			{
				RecordingEventArgs args;
				lock (owner.syncRoot)
				{
					owner.GetSourceBundle().Dispose();
					// Because the switch comes before Start, IsRecording is already true when the
					// engine begins.
					owner.SetState(new RecordingOnlyState(owner));
					owner.engine.Start(chronometer);
					args = new RecordingEventArgs
					{
						FileName = owner.fileName
					};
					args.SetBytesWritten(-1L);
					args.SetBytesQueued(-1L);
				}

				// Passing true raises each event when the recording-only state reports false,
				// which it does for both checks.
				owner.RaiseRecordingStateChanged(true);
				owner.RaiseReadyChanged(true);

				DelegateHelper.RaiseEvent(this, owner.recordingStarted, args);

				// The first scheduling of the progress loop; the loop keeps rescheduling itself
				// until OnRecorderStopped fires.
				owner.ScheduleProgressUpdate();

				traceWriter.Information(EncryptedResourceLoader.GetString(382284419));
			}
			catch (InvalidOperationException ex)
			{
				traceWriter.Warning(ex, EncryptedResourceLoader.GetString(382284459));
				throw new ApplicationException(string.Format(EncryptedResourceLoader.GetString(382284492), ex.Message), ex);
			}
			catch (Exception ex)
			{
				traceWriter.Warning(ex, EncryptedResourceLoader.GetString(382284459));
				throw new ApplicationException(EncryptedResourceLoader.GetString(382284540), ex);
			}
		}

		public bool CanStartBroadcast()
		{
			lock (owner.syncRoot)
			{
				return (owner.GetSourceBundle() != null) && owner.GetFrameSources() != null;
			}
		}

		public bool IsBroadcasting
		{
			get
			{
				return false;
			}
		}

		public bool CanStopBroadcast()
		{
			lock (owner.syncRoot)
			{
				return broadcastPrepared;
			}
		}

		// Not valid in this state: callers check the Can* flags first.
		public RecordingEventArgs GetRecordingArgs() => throw new InvalidOperationException();
		public BroadcastingEventArgs GetBroadcastingArgs() => throw new InvalidOperationException();

		/// <summary>
		/// Starts the prepared broadcast engine and moves to broadcasting-only;
		/// ApplyBackgroundMarkers is the way in.
		/// </summary>
		public void SetBroadcastChronometer(IChronometer chronometer)
		{
			TraceWriter traceWriter = RecordingSession3.Tracer;
			traceWriter.Information(EncryptedResourceLoader.GetString(382284398));
			try
			{
				BroadcastingEventArgs args;
				lock (owner.syncRoot)
				{
					owner.GetSourceBundle().Dispose();
					owner.SetState(new BroadcastingOnlyState(owner));
					owner.engine.Start(chronometer);
					args = new BroadcastingEventArgs();
				}

				// IsSessionActive stays true in the broadcasting-only state, so only readyChanged
				// fires here.
				owner.RaiseRecordingStateChanged(true);
				owner.RaiseReadyChanged(true);

				DelegateHelper.RaiseEvent(this, owner.broadcastingStarted, args);

				// The progress loop also runs during a broadcast, but ReportProgress returns early
				// until a recording is added.
				owner.ScheduleProgressUpdate();

				traceWriter.Information(EncryptedResourceLoader.GetString(382284400));
			}
			catch (InvalidOperationException ex)
			{
				traceWriter.Warning(ex, EncryptedResourceLoader.GetString(382287251));
				throw new ApplicationException(string.Format(EncryptedResourceLoader.GetString(382287311), ex.Message), ex);
			}
			catch (Exception ex)
			{
				traceWriter.Warning(ex, EncryptedResourceLoader.GetString(382287251));
				throw new ApplicationException(EncryptedResourceLoader.GetString(382287351), ex);
			}
		}

		/// <summary>
		/// Builds the frame processor, the broadcast session and the broadcast engine from the
		/// bundle and from the stream and endpoint stored by OpenBroadcastStream; nothing is sent
		/// until SetBroadcastChronometer starts the engine.
		/// </summary>
		public void StartBroadcast(double frameRate, bool enabled)
		{
			TraceWriter traceWriter = RecordingSession3.Tracer;
			traceWriter.Information(EncryptedResourceLoader.GetString(382287140));
			lock (owner.syncRoot)
			{
				owner.GetSourceBundle().ApplyRenderingRate(RenderingRate.Good);
				try
				{
					owner.EnterLowLatencyMode();
					traceWriter.Information(EncryptedResourceLoader.GetString(382287172));

					// The sensor model is looked up from the first video source's ModelName; with
					// no video sources the indexer throws, and the generic catch wraps that.
					SpecDepthSensorModel sensorModel = DepthSensorsSpecifity.GetSpecModel(
						owner.GetSourceBundle().GetVideoSources().ToList()[0].ModelName);
					// Only sources that implement IDepthSensor reach the frame processor.
					List<IDepthSensor> depthSensors = owner.GetSourceBundle().GetVideoSources().OfType<IDepthSensor>().ToList();
					List<VideoRotation> rotations = owner.GetSourceBundle().GetVideoRotations().ToList();
					// Each frame source contributes the primary part of its GetPrimaryValue
					// result.
					owner.frameProcessor = new FrameProcessor(depthSensors, rotations, sensorModel,
						owner.GetFrameSources().Select((TrackingState s) => s.GetPrimaryValue().primary).ToList(), enabled);

					// The session receives the gyro source count rather than the sources, plus the
					// frame processor that ApplyBackgroundMarkers configures later.
					owner.broadcastSession = new RecordingSession2(owner.broadcastStream, owner.frameProcessor,
						owner.GetSourceBundle().VideoMode, frameRate, sourceFactory, owner.GetSourceBundle().GetVideoSources(), owner.GetSourceBundle().GetVideoRotations(),
						owner.GetSourceBundle().GetGyroSources().Count(), owner.GetFrameSources(), owner.streamEndpoint);

					// The broadcast session takes the place of the recorder that PrepareRecording
					// gives the engine.
					MainEngine broadcastEngine = new MainEngine(owner.broadcastSession, owner.GetSourceBundle().VideoMode, frameRate, owner.GetSourceBundle().GetVideoSources(),
						owner.GetSourceBundle().GetGyroSources(), owner.GetSourceBundle().GetSoundSource(), owner.GetFrameSources());
					broadcastEngine.ErrorHandler = OnBroadcastingError;
					owner.engine = broadcastEngine;
					// Status updates trigger progress reports; the recorder notification ends the
					// progress loop.
					owner.broadcastSession.AddStatusHandler(owner.OnStatusUpdated);
					owner.broadcastSession.AddRecorderHandler(owner.OnRecorderStopped);
					// Both flags are set, so CheckRecordingFlag and CheckBroadcastingFlag are true
					// while the broadcast is prepared.
					this.broadcastPrepared = true;
					this.recordingPrepared = true;
				}
				catch (InvalidOperationException ex)
				{
					traceWriter.Warning(ex, EncryptedResourceLoader.GetString(382287228));
					throw new ApplicationException(string.Format(EncryptedResourceLoader.GetString(382287022), ex.Message), ex);
				}
				catch (Exception ex)
				{
					traceWriter.Warning(ex, EncryptedResourceLoader.GetString(382287228));
					throw new ApplicationException(EncryptedResourceLoader.GetString(382287057), ex);
				}

				owner.SetProgressStopped(false);
			}

			traceWriter.Information(EncryptedResourceLoader.GetString(382286878));
		}

		/// <summary>
		/// The engine keeps these delegates, so they forward to the owner no matter which state is
		/// current.
		/// </summary>
		private void OnRecordingError(Exception error)
		{
			owner.HandleRecordingFailure(error);
		}

		private void OnBroadcastingError(Exception error)
		{
			owner.HandleBroadcastingFailure(error);
		}
	}
}
