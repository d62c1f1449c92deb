/*
 * Runs a live broadcast of composite frames and, on demand, a recording beside it. Each actor
 * capture goes to a CompositeFrameBroadcaster and a RecordingFrameConsumer, and also to a
 * CompositeFrameRecorder while recording. SetChronometer starts broadcasting and must come before
 * CreateRecorder, which must come before Activate; Deactivate stops recording and Start stops
 * broadcasting. The volatile isBroadcasting and isRecording flags decide which parts receive data
 * and report figures. Broadcaster and recorder errors go to one replaceable handler, and
 * broadcaster progress is re-raised through StateChanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using zalleLixDepthSensorCalibration;
using cymeRo.Base.GyroSource;
using cymeRo.Base.SoundSource;
using cymeRo.Base.VideoSource;
using cymeRo.Core;
using cymeRo.Core.Recording;
using cytaRia;
using zalleLixSkeletonModels;

sealed class RecordingSession2 : IRecordingSession, IErrorReporting
{
    private readonly SourceFactory m_sourceFactory;
    private readonly CompositeFrameBroadcaster m_broadcaster;
    /// <summary>
    /// Built from the endpoint in the constructor, started and stopped together with the
    /// broadcaster, and fed every capture.
    /// </summary>
    private readonly RecordingFrameConsumer m_heightSelector;
    private CompositeFrameRecorder m_recorder;
    private volatile bool isBroadcasting;
    private volatile bool isRecording;
    private Action<Exception> m_errorHandler;
    /// <summary>
    /// Frame number taken from GetSessionId at Activate; it is subtracted from T-pose frame numbers
    /// sent to the recorder.
    /// </summary>
    private int m_timeCorrectionOffset;
    /// <summary>
    /// m_statePartialLock guards the recorder read in GetBytesSent, and
    /// m_exceptionsHandlerPartialLock guards m_errorHandler.
    /// </summary>
    private readonly object m_statePartialLock = new object();
    private readonly object m_exceptionsHandlerPartialLock = new object();

    private event EventHandler StateChanged;
    private event EventHandler RecorderStateChanged;

    public RecordingSession2(Stream mainStream,
        IBufferSink bufferSink,
        CompoundVideoMode compoundVideoMode,
        double videoScale,
        SourceFactory sourceFactory,
        IEnumerable<IVideoSource> videoSources,
        IEnumerable<VideoRotation> videoRotations,
        int offset,
        IEnumerable<TrackingState> trackingStates,
        IStreamEndpoint endpoint)
    {
        this.m_sourceFactory = sourceFactory;

        m_broadcaster = new CompositeFrameBroadcaster(mainStream, compoundVideoMode, videoSources, videoRotations,
            trackingStates, offset, videoScale, bufferSink, endpoint.EndPoint);
        // Broadcaster processing notifications reach StateChanged subscribers through
        // OnStateChanged.
        m_broadcaster.AddProcessedHandler(OnStateChanged);
        // OnExceptionThrown reads the current handler on each error, so SetErrorHandler may be
        // called after construction.
        m_broadcaster.SetErrorHandler(OnExceptionThrown);

        m_heightSelector = new RecordingFrameConsumer(endpoint, compoundVideoMode, videoRotations);
    }

    public CompositeFrameRecorder Recorder
    {
        get { return m_recorder; }
    }

    #region IRecordingSession Members

    public long GetBytesSent()
    {
        bool lockTaken = false;
        try
        {
            Monitor.Enter(m_statePartialLock, ref lockTaken);

            // The flag and the recorder are read under the state lock; the result is 0 before
            // Activate and after Deactivate.
            return isRecording ? m_recorder.GetFrameIndex() : 0;
        }
        finally
        {
            if (lockTaken)
            {
                Monitor.Exit(m_statePartialLock);
            }
        }
    }

    public double GetElapsedSeconds()
    {
        var result = m_broadcaster.GetReadyFrameRatio();
        var recorderResult = isRecording ? m_recorder.GetReadyFrameRatio() : 0d;

        // Reports the larger of the two ready-frame ratios, e.g. broadcaster 0.4 and recorder 0.7
        // gives 0.7; without recording the recorder counts as 0.
        return Math.Max(result, recorderResult);
    }

    public long GetBytesReceived()
    {
        // While recording, only the recorder's byte rate is reported, not the broadcaster's.
        if (isRecording)
        {
            return m_recorder.GetByteRate();
        }

        return m_broadcaster.GetByteRate();
    }

    public double GetAverageFrameDuration()
    {
        return m_broadcaster.GetProcessingRate();
    }

    public int GetSessionId()
    {
        return m_broadcaster.GetLastProcessResult();
    }

    public Action<Exception> GetErrorHandler()
    {
        bool lockTaken = false;
        try
        {
            Monitor.Enter(m_exceptionsHandlerPartialLock, ref lockTaken);
            return m_errorHandler;
        }
        finally
        {
            if (lockTaken)
            {
                Monitor.Exit(m_exceptionsHandlerPartialLock);
            }
        }
    }

    public void SetErrorHandler(Action<Exception> value)
    {
        bool lockTaken = false;
        try
        {
            Monitor.Enter(m_exceptionsHandlerPartialLock, ref lockTaken);
            m_errorHandler = value;
        }
        finally
        {
            if (lockTaken)
            {
                Monitor.Exit(m_exceptionsHandlerPartialLock);
            }
        }
    }

    #region State

    public void AddStatusHandler(EventHandler handler)
    {
        StateChanged += handler;
    }

    public void RemoveStatusHandler(EventHandler handler)
    {
        StateChanged -= handler;
    }

    public void SetChronometer(IChronometer chronometer)
    {
        m_heightSelector.Start(chronometer);
        m_broadcaster.Start(chronometer);

        // Set only after both parts have started; CreateRecorder checks it.
        isBroadcasting = true;
    }

    public void Start()
    {
        // Cleared before stopping, so any CreateRecorder call from here on throws.
        isBroadcasting = false;

        m_broadcaster.Stop();
        m_heightSelector.Stop();
    }

    public RecordingStatisticsContainer Statistics
    {
        // Null until CreateRecorder has run.
        get => m_recorder?.Statistics;
    }

    #endregion // State

    #region Time Correction Offset

    public int GetTimeOffset() => m_timeCorrectionOffset;

    public void SetTimeOffset(int value)
    {
        m_timeCorrectionOffset = value;
    }

    #endregion  // Time Correction Offset

    #region Broadcast

    public void ApplyTakes(IActorDataProvider actorData, int offset)
    {
        // Broadcaster and consumer get every capture; the recorder gets captures only between
        // Activate and Deactivate, with the offset passed unchanged.
        m_broadcaster.Capture(actorData, offset);

        if (isRecording)
        {
            m_recorder.Capture(actorData, offset);
        }

        m_heightSelector.Capture(actorData, offset);
    }

    public void SetActorHeights(int actorId, IEnumerable<ActorHeightData> actorsHeights)
    {
        m_broadcaster.SetActorHeights(actorId, actorsHeights);

        if (isRecording)
        {
            m_recorder.SetActorHeights(actorId, actorsHeights);
        }
    }

    public void SetActorTPoses(int actorId, IEnumerable<ActorTPoseData> tPoseData, int frameNumber)
    {
        m_broadcaster.SetActorTPose(actorId, tPoseData, frameNumber);

        if (isRecording)
        {
            // Only the recorder's frame number is shifted: with an offset of 120 taken at
            // Activate, frame 150 is recorded as frame 30.
            m_recorder.SetActorTPose(actorId, tPoseData, frameNumber - m_timeCorrectionOffset);
        }
    }

    #endregion  // Broadcast

    #region Recording

    public void AddRecorderHandler(EventHandler handler)
    {
        RecorderStateChanged += handler;
    }

    public void RemoveRecorderHandler(EventHandler handler)
    {
        RecorderStateChanged -= handler;
    }

    public void CreateRecorder(
        Stream mainStream,
        CompoundVideoMode compoundVideoMode,
        double videoScale,
        IEnumerable<IVideoSource> videoSources,
        IEnumerable<VideoRotation> videoRotations,
        IEnumerable<IGyroSource> gyroSources,
        ISoundSource soundSource,
        IEnumerable<TrackingState> trackingStates,
        CompressionOptions videoCompressionOptions,
        CompressionOptions derivedFrameCompressionOptions,
        CaptureOptions captureOptions,
        string chaptersFilePath
    )
    {

        if (!isBroadcasting)
        {
            // A recorder can only be created while broadcasting, that is after SetChronometer and
            // before Start.
            throw new ApplicationException(EncryptedResourceLoader.GetString(382324362));
        }

        m_recorder = new CompositeFrameRecorder(
            mainStream,
            compoundVideoMode,
            videoScale,
            m_sourceFactory,
            videoSources,
            videoRotations,
            gyroSources,
            soundSource,
            trackingStates,
            videoCompressionOptions,
            derivedFrameCompressionOptions,
            captureOptions,
            chaptersFilePath);

        // Passes the delegate RecorderStateChanged holds at this moment; handlers added later by
        // AddRecorderHandler do not reach this recorder.
        m_recorder.AddStatusHandler(RecorderStateChanged);

        m_recorder.SetErrorHandler((s) => OnExceptionThrown(s));
    }

    public void Activate(IChronometer chronometer)
    {
        // Requires CreateRecorder first; isRecording is set only after the recorder has started,
        // so captures are not forwarded to it before then.
        m_recorder.Start(chronometer);

        isRecording = true;
        // Later T-pose frame numbers for the recorder become relative to the broadcaster's last
        // process result at this moment.
        m_timeCorrectionOffset = GetSessionId();
    }

    public void Deactivate()
    {
        // Cleared before stopping, so forwarding to the recorder ends before it stops.
        isRecording = false;

        m_recorder.Stop();
    }

    #endregion  // Recording
    #endregion  // IRecordingSession Members

    private void OnStateChanged(object sender, EventArgs e)
    {
        StateChanged?.Invoke(sender, e);
    }

    private void OnExceptionThrown(Exception exception)
    {
        // Looks up the handler under its lock on every call, so a replaced handler takes effect at
        // once.
        GetErrorHandler().Invoke(exception);
    }
}
