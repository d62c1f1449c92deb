/*
 * Records synchronized multi-source captures. Video, sound and skeleton callbacks write into a
 * current CompoundVideoBuffers frame under one lock. A finished frame is handed to a background
 * thread that passes it to the recording session. Buffers come from a fixed pool built in the
 * constructor; each completed frame is held back one step as the previous frame before it is
 * queued, and it returns to the pool after the session has applied it. Start subscribes to the
 * sources, takes the first buffer and launches the consumer thread; Stop unsubscribes, returns
 * held buffers and stops the thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using cymeRo.Base.GyroSource;
using cymeRo.Base.SoundSource;
using cymeRo.Base.Statistics;
using cymeRo.Base.Tracking;
using cymeRo.Base.VideoSource;
using cymeRo.Recorder;
using cytaRia;
using zalleLixMath;
using zalleLixSkeletonModels;
using Thread = System.Threading.Thread;

namespace cymeRo.Core.Recording
{
    /// <summary>
    /// Its IErrorReporting members forward to the session and to its own public methods, and errors
    /// from any thread reach one handler call per capture run.
    /// </summary>
    internal sealed class MainEngine : IErrorReporting
    {
        private static readonly TraceWriter mTraceWriter = new TraceWriter(typeof(MainEngine));

        /// <summary>
        /// Number of pooled buffers, and also the divisor in GetLoad, so a data queue holding every
        /// buffer reads as load 1.0.
        /// </summary>
        private readonly int mMaxCaptureQueueSize;
        /// <summary>
        /// Free buffers: producers take from here and the consumer thread returns each processed
        /// frame here, so no new buffers are created after the constructor.
        /// </summary>
        private readonly ConcurrentQueue<CompoundVideoBuffers> mIdleCaptureFrameQueue = new ConcurrentQueue<CompoundVideoBuffers>();
        /// <summary>
        /// Completed frames waiting for the consumer thread, in completion order.
        /// </summary>
        private readonly ConcurrentQueue<CompoundVideoBuffers> mDataCaptureFrameQueue = new ConcurrentQueue<CompoundVideoBuffers>();
        /// <summary>
        /// Set by Stop and Fail to wake the consumer's wait; reset at each Start.
        /// </summary>
        private readonly ManualResetEvent mDataCaptureExitRequestSignal = new ManualResetEvent(false);
        /// <summary>
        /// Set each time a frame is queued; the consumer resets it before each dequeue attempt.
        /// </summary>
        private readonly ManualResetEvent mDataCaptureAddRequestSignal = new ManualResetEvent(false);
        private Thread mDataCaptureThread;
        /// <summary>
        /// Volatile because the source callbacks read it outside the lock, so they return early
        /// once Stop has cleared it.
        /// </summary>
        private volatile bool mIsCapturing;
        /// <summary>
        /// Frame being filled by callbacks; null when the pool ran dry or after Stop. Guarded by
        /// mLockObject.
        /// </summary>
        private CompoundVideoBuffers mCurrentCaptureFrame;
        /// <summary>
        /// Last completed frame, held back one step; it is queued for the consumer only when the
        /// next frame completes.
        /// </summary>
        private CompoundVideoBuffers mPreviousCaptureFrame;
        /// <summary>
        /// Count of completed frames minus one; it starts at -1, so the first completed frame is 0.
        /// </summary>
        private volatile int mPreviousCaptureFrameIndex = -1;
        private readonly CompoundVideoMode mCompoundVideoMode;
        private readonly List<IVideoSource> mVideoSources;
        private readonly List<IGyroSource> mGyroSources;
        private readonly FrameWriter[] mFrameWriters;
        private readonly SkeletonBinaryWriter[] mSkeletonBinaryWriters;
        private readonly ISoundSource mSoundSource;
        private readonly object mLockObject = new object();
        private IChronometer mChronometer = Chronometers.Zero;
        private DateTime mStartTime;
        private GyroSynchronizer mGyroSynchronizer;
        private EventHandler mStatusChangedEvent;
        private IRecordingSession mSession;
        /// <summary>
        /// Bounds, in TimeSpan ticks, of the threshold the first frame must meet to become the
        /// reference: a quarter of an ideal field period and one whole period.
        /// </summary>
        private readonly TimeSpan mMinChronometerTimestamp;
        private readonly TimeSpan mMaxChronometerTimestamp;
        private readonly object mExceptionCallbackGuard = new object();
        private Action<Exception> mExceptionCallback;
        /// <summary>
        /// Lets only the first exception of a capture run reach the handler; reset in Start.
        /// </summary>
        private bool mExceptionHandled;

        public MainEngine(IRecordingSession session, CompoundVideoMode compoundVideoMode, double idealVideoFramerate,
            IEnumerable<IVideoSource> videoSources, IEnumerable<IGyroSource> gyroSources, ISoundSource soundSource,
            IEnumerable<TrackingState> trackingStates)
        {
            mSession = session;
            // Session errors go through RaiseException, so they follow the same once-per-run rule.
            session.SetErrorHandler(MainEngine_InternalExceptionRaised);
            // Session status events are forwarded to the handlers that AddFinishedHandler has
            // combined into mStatusChangedEvent when the event fires.
            session.AddStatusHandler((sender, args) => mStatusChangedEvent?.Invoke(sender, args));
            // Video sources may be initialized or already streaming here; Start later requires
            // every one to be streaming.
            if (!videoSources.All(s => s.Status == VideoSourceStatus.Initialized || s.Status == VideoSourceStatus.Streaming) 
                || !gyroSources.All(s => s.Status == GyroSourceStatus.Tracking))
                throw new InvalidOperationException(ResourceStrings.GetLocalizedString4());

            mCompoundVideoMode = compoundVideoMode;
            // TimeSpan counts 10,000,000 ticks per second, so at 30 frames per second the period
            // is about 333,333 ticks.
            var idealFieldPeriodInTicks = 10000000 / idealVideoFramerate;

            // In the 30 fps example the minimum is 83,333 ticks (about 8.3 ms) and the maximum is
            // 333,333 ticks.
            mMinChronometerTimestamp = new TimeSpan((long) Math.Round(0.25*idealFieldPeriodInTicks));
            mMaxChronometerTimestamp = new TimeSpan((long) Math.Round(idealFieldPeriodInTicks));

            mVideoSources = videoSources.ToList();
            mGyroSources = gyroSources.ToList();
            mSoundSource = soundSource;

            // One frame writer per gyro source, sized from its package size and rate; the order
            // matches mGyroSources.
            mFrameWriters = gyroSources.Select(s => new FrameWriter(s.RawGyroDataPackageSize, s.ExpectedRawGyroDataPackagesPerSecond)).ToArray();
            // Skeleton writers are made only when every video source is a skeleton source, and an
            // empty list also qualifies. Otherwise the field stays null and skeleton events write
            // nothing.
            if (!videoSources.Any(s => !(s is cymeRo.Base.Tracking.ISkeletonSource)))
                mSkeletonBinaryWriters = videoSources.Select(s => new SkeletonBinaryWriter((s as cymeRo.Base.Tracking.ISkeletonSource).Model)).ToArray();

            // Each pooled buffer gets one writer capacity per gyro source, a sound size from
            // channels, bytes per channel and frequency (zero without a sound source), and the
            // skeleton writers' maximum sizes when they exist.
            mMaxCaptureQueueSize = RecorderUtilities.ComputeBufferDepth(100, compoundVideoMode);
            for (var i = 0; i < mMaxCaptureQueueSize; ++i)
                mIdleCaptureFrameQueue.Enqueue(new CompoundVideoBuffers(compoundVideoMode,
                    mFrameWriters.Select(w => w.GetCapacity()),
                    soundSource != null ? VolumeDimensions.ComputeBufferSize((int) soundSource.CurrentMode.Channels, soundSource.CurrentMode.BytesPerChannel, soundSource.CurrentMode.FrequencyHz) : 0,
                    mSkeletonBinaryWriters != null ? mSkeletonBinaryWriters.Select(t => t.MaxDataSizeInBytes) : null, null));
        }

        /// <summary>
        /// Before the first Start this is Chronometers.Zero; after Stop it is the value
        /// Chronometers.Stop returned.
        /// </summary>
        public TimeSpan Elapsed => mChronometer.Value;

        public DateTime GetStartTime()
        {
            return mStartTime;
        }

        private void SetStartTime(DateTime value)
        {
            mStartTime = value;
        }

        public double GetLoad()
        {
            // Takes the larger of the session's value and the data queue fill ratio. For example,
            // 25 queued frames in a pool of 100 give 0.25 unless the session reports more.
            return Math.Max(mSession.GetElapsedSeconds(), (double)mDataCaptureFrameQueue.Count / mMaxCaptureQueueSize);
        }

        public long GetRecordedTicks()
        {
            return mSession.GetBytesSent();
        }

        public long GetSessionTimestamp()
        {
            return mSession.GetBytesReceived();
        }

        /// <summary>
        /// These explicit members route the interface calls to the public methods above.
        /// </summary>
        double IErrorReporting.GetElapsedSeconds() => GetLoad();

        long IErrorReporting.GetBytesSent() => GetRecordedTicks();

        long IErrorReporting.GetBytesReceived() => GetSessionTimestamp();

        Action<Exception> IErrorReporting.GetErrorHandler() => ErrorHandler;

        void IErrorReporting.SetErrorHandler(Action<Exception> value) => ErrorHandler = value;

        /// <summary>
        /// Lock-free add: the combined delegate is stored only if no other thread replaced the
        /// field since it was read; otherwise the loop rereads and retries.
        /// </summary>
        public void AddFinishedHandler(EventHandler value)
        {
            for (;;)
            {
                var originalValue = mStatusChangedEvent;
                var newValue = (EventHandler) Delegate.Combine(originalValue, value);
                if (Interlocked.CompareExchange(ref mStatusChangedEvent, newValue, originalValue) == originalValue)
                    break;
            }
        }

        /// <summary>
        /// Uses the same compare-and-swap retry as AddFinishedHandler, but removes the handler
        /// instead of combining it.
        /// </summary>
        public void RemoveFinishedHandler(EventHandler value)
        {
            for (;;)
            {
                var originalValue = mStatusChangedEvent;
                var newValue = (EventHandler) Delegate.Remove(originalValue, value);
                if (Interlocked.CompareExchange(ref mStatusChangedEvent, newValue, originalValue) == originalValue)
                    break;
            }
        }

        public int GetSessionState()
        {
            return mSession.GetSessionId();
        }


        public bool IsRunning()
        {
            return mIsCapturing;
        }

        /// <summary>
        /// Requires every video source streaming and every gyro source tracking, and throws if
        /// capture is already running.
        /// </summary>
        public void Start(IChronometer chronometer)
        {
            if (!mVideoSources.All(s => s.Status == VideoSourceStatus.Streaming)
                || !mGyroSources.All(s => s.Status == GyroSourceStatus.Tracking))
                throw new InvalidOperationException(ResourceStrings.GetLocalizedString4());

            lock (mLockObject)
            {
                if (mIsCapturing)
                    throw new InvalidOperationException();

                // Cleared so a signal left over from the previous Stop or Fail does not wake the
                // new consumer thread at once.
                mDataCaptureExitRequestSignal.Reset();

                lock (mExceptionCallbackGuard)
                    mExceptionHandled = false;

                // Wall-clock start time, kept apart from the chronometer that stamps the frames.
                SetStartTime(DateTime.Now);

                // A null chronometer is replaced by a new one counting from now.
                mChronometer = chronometer ?? Chronometers.FromNow();

                // Without gyro sources there is no synchronizer, and the callbacks skip storing
                // rotations and dispatching samples.
                mGyroSynchronizer = mGyroSources.Count > 0 ? new GyroSynchronizer(mGyroSources, mFrameWriters, mVideoSources.Count) : null;

                mVideoSources.ForEach(AddVideoSourceCallbacks);
                mGyroSources.ForEach(AddGyroSourceCallbacks);
                if (mSoundSource != null)
                    mSoundSource.SoundDataReady += SoundSource_SoundDataReady;
                if (mSession.Statistics != null)
                    mSession.Statistics.Reset();
                mPreviousCaptureFrame = null;
                // If the pool is empty the out value is null, and the callbacks drop their data
                // for this run.
                TryTakeFreeFrame(out mCurrentCaptureFrame);
                // Callbacks subscribed above return early until this is set, so they never see a
                // run without its first buffer in place.
                mIsCapturing = true;

                // The session gets the same chronometer that timestamps the frames.
                mSession.SetChronometer(mChronometer);

                mDataCaptureThread = new Thread(delegate()
                {
                    try
                    {
                        mTraceWriter.Information($"{nameof(mDataCaptureThread)} start");

                        ManualResetEvent[] writeSignals = {mDataCaptureExitRequestSignal, mDataCaptureAddRequestSignal};

                        // The first wait is 333 ms; after the first frame or timeout it becomes
                        // 2000 ms (0x7D0).
                        var timeout = 333;
                        while (true)
                        {
                            // Reset before dequeuing, so a frame queued after this point sets the
                            // signal again and the wait below cannot miss it.
                            mDataCaptureAddRequestSignal.Reset();

                            CompoundVideoBuffers captureFrame;
                            if (!mDataCaptureFrameQueue.TryDequeue(out captureFrame))
                            {
                                // After Stop the loop exits only once the queue is empty, so
                                // frames already queued are still applied.
                                if (!mIsCapturing)
                                    break;

                                // 0x102 is WaitHandle.WaitTimeout: nothing arrived within the
                                // timeout, and HandleFailedToPickCaptureFrame reports that as a
                                // hang.
                                if (ManualResetEvent.WaitAny(writeSignals, timeout) == 0x00000102)
                                    HandleFailedToPickCaptureFrame();

                                timeout = 0x000007D0;
                                continue;
                            }

                            try
                            {
                                // The count passed along is the backlog left after this frame was
                                // removed.
                                mSession.ApplyTakes(captureFrame, mDataCaptureFrameQueue.Count);
                            }
                            finally
                            {
                                // Returns the buffer to the pool even if ApplyTakes throws; the
                                // exception then ends the thread through the outer catch.
                                MoveProducedCaptureFrameToIdleQueue(captureFrame);
                            }

                            timeout = 0x000007D0;
                        }
                    }
                    catch (Exception e)
                    {
                        // A consumer failure is reported once and the thread ends; the capture
                        // callbacks keep running until Stop.
                        RaiseException(e);
                    }
                    finally
                    {
                        mTraceWriter.Information($"{nameof(mDataCaptureThread)} stop");
                    }
                })
                {IsBackground = true, Name = "DataCaptureThread"};

                mDataCaptureThread.Start();
            }
        }

        /// <summary>
        /// Non-blocking; returns false when every pooled buffer is in use.
        /// </summary>
        public bool TryTakeFreeFrame(out CompoundVideoBuffers captureFrame)
        {
            return mIdleCaptureFrameQueue.TryDequeue(out captureFrame);
        }

        private void MoveProducedCaptureFrameToIdleQueue(CompoundVideoBuffers captureFrame)
        {
            // Refresh is applied before the buffer becomes available to producers again.
            captureFrame.Refresh();
            mIdleCaptureFrameQueue.Enqueue(captureFrame);
        }

        public void Stop()
        {
            // A second call returns here without touching the thread or the sources.
            if (!mIsCapturing)
                return;
            // Cleared before taking the lock, so callbacks stop accepting data and the consumer
            // exits once its queue is empty.
            mIsCapturing = false;
            mDataCaptureExitRequestSignal.Set();
            lock (mLockObject)
            {
                // Held frames never reached the data queue, so they go straight back to the pool
                // without being applied.
                if (!ReferenceEquals(mPreviousCaptureFrame, null))
                {
                    MoveProducedCaptureFrameToIdleQueue(mPreviousCaptureFrame);
                    mPreviousCaptureFrame = null;
                }
                if (!ReferenceEquals(mCurrentCaptureFrame, null))
                {
                    MoveProducedCaptureFrameToIdleQueue(mCurrentCaptureFrame);
                    mCurrentCaptureFrame = null;
                }
                mSession.Start();
                RecorderUtilities.StopThread(ref mDataCaptureThread);
                RecorderUtilities.DrainInto(mDataCaptureFrameQueue, mIdleCaptureFrameQueue);
                if (mGyroSynchronizer != null)
                {
                    // The synchronizer is unsubscribed and dropped; the next Start creates a new
                    // one.
                    mGyroSynchronizer.UnsubscribeAll();
                    mGyroSynchronizer = null;
                }
                mVideoSources.ForEach(RemoveVideoSourceCallbacks);
                mGyroSources.ForEach(RemoveGyroSourceCallbacks);
                if (mSoundSource != null)
                    mSoundSource.SoundDataReady -= SoundSource_SoundDataReady;
                // After this, Elapsed reports the stopped chronometer value.
                mChronometer = Chronometers.Stop(mChronometer);
            }
        }

        private void VideoSource_PrimaryFrameReady(object sender, FrameReadyArgs e)
        {
            // The frame number may be null; it only feeds the per-source statistics.
            ProcessVideoSourceFrameReady(true, sender, e.DataOrNull, e.DataLength, e.FrameNumber);
        }

        private void VideoSource_SecondaryFrameReady(object sender, FrameReadyArgs e)
        {
            // Secondary frames are ignored unless the compound mode has a secondary channel.
            if (mCompoundVideoMode.HasSecondaryChannel)
                ProcessVideoSourceFrameReady(false, sender, e.DataOrNull, e.DataLength, e.FrameNumber);
        }

        private void ProcessVideoSourceFrameReady(bool isPrimaryElseSecondary, object sender, byte[] imageData,
            int imageDataSize, long? frameNumber)
        {
            if (!mIsCapturing)
                return;

            var videoSource = sender as IVideoSource;
            if (videoSource == null)
                return;

            int sourceIndex;
            // Read before taking the lock, so the timestamp reflects arrival rather than time
            // spent waiting for the lock; it is rounded to whole milliseconds for the statistics.
            var chronometerValue = mChronometer.Value;
            var chronometerTicks = (long) Math.Round(chronometerValue.TotalMilliseconds);

            lock (mLockObject)
            {
                // A sender not in the constructor's list is ignored; its position selects the
                // statistics entry, the frame slot and the gyro slot.
                sourceIndex = mVideoSources.IndexOf(videoSource);
                if (sourceIndex < 0)
                    return;

                // A frame is bad when the array is null or empty or the reported size is zero. Bad
                // frames are counted when statistics exist and are dropped in either case.
                var isBadFrame = imageData == null || imageData.Length == 0 || imageDataSize == 0;
                if (mSession.Statistics != null)
                {
                    var statistics = isPrimaryElseSecondary
                        ? mSession.Statistics.GetPrimaryStatistics()[sourceIndex]
                        : mSession.Statistics.GetSecondaryStatistics()[sourceIndex];

                    if (isBadFrame)
                    {
                        statistics.RegisterBadFrame();
                        return;
                    }

                    statistics.RegisterGoodFrame(chronometerTicks, frameNumber);
                }
                else if (isBadFrame)
                {
                    return;
                }
                
                // Null when the pool was exhausted; data is then dropped until Stop.
                if (mCurrentCaptureFrame == null)
                    return;

                if (isPrimaryElseSecondary)
                {
                    // A primary that arrives when the current frame already holds all primaries
                    // closes that frame first, so the new primary starts the next one. If
                    // CaptureFrameDone returns without advancing, the same frame receives the
                    // write.
                    if (mCompoundVideoMode.HasSecondaryChannel && mCurrentCaptureFrame.ArePrimaryFramesReady())
                    {
                        CaptureFrameDone();
                        if (mCurrentCaptureFrame == null)
                            return;
                    }

                    // Gyro rotations are stored at each primary frame's arrival time, per source
                    // index.
                    if (mGyroSynchronizer != null)
                        mGyroSynchronizer.StoreRotations(sourceIndex, chronometerValue);
                }
                mCurrentCaptureFrame.WriteFrame(isPrimaryElseSecondary, sourceIndex, imageData, imageDataSize, chronometerValue);
                // A frame whose video is complete is closed at once; in secondary mode that needs
                // the secondaries too, otherwise the next primary closes it above.
                if (mCurrentCaptureFrame.IsVideoReady)
                    CaptureFrameDone();
            }
        }

        /// <summary>
        /// Closes the current frame: it checks the reference condition for the first frame,
        /// dispatches gyro samples, records statistics, queues the previous frame and takes a new
        /// buffer. Returning early keeps the current frame open.
        /// </summary>
        private void CaptureFrameDone()
        {
            TimeSpan dragNum;
            // Until a reference exists, a frame is accepted only if its primary duration is within
            // the threshold from GetChronometerMinimumValueTensed; otherwise it stays current.
            if (mPreviousCaptureFrame is null)
            {
                var chronometerMinimumValueTensed = GetChronometerMinimumValueTensed();
                if (mCurrentCaptureFrame.GetPrimaryDuration() > chronometerMinimumValueTensed)
                    return;
                mTraceWriter.Information($"Video reference frame ready at {mCurrentCaptureFrame.GetPrimaryDuration().TotalMilliseconds:F1}");
            }

            // Missing secondary channels of the current frame are filled from the previous one.
            // With no previous frame this cannot be done, and the method returns.
            if (mCompoundVideoMode.HasSecondaryChannel && !mCurrentCaptureFrame.IsVideoReady)
            {
                if (ReferenceEquals(mPreviousCaptureFrame, null))
                    return;
                for (var i = 0; i < mVideoSources.Count; ++i)
                    if (!mCurrentCaptureFrame.HasFrameData(false, i))
                        mPreviousCaptureFrame.CopyFrameFrom(mCurrentCaptureFrame, false, i);
            }

            // Gyro samples are distributed into the frame just before it becomes the previous
            // frame.
            if (mGyroSynchronizer != null)
                mGyroSynchronizer.DispatchSamples(mCurrentCaptureFrame);

            if (mSession.Statistics != null)
            {
                var statistics = mSession.Statistics.GetGlobalStatistics();
                // Global statistics get the frame's average primary time in whole milliseconds
                // with no frame number; the sync accumulators get the primary and secondary
                // durations in seconds.
                dragNum = mCurrentCaptureFrame.GetPrimaryAverageDuration();
                var chrono = (long) Math.Round(dragNum.TotalMilliseconds);
                long? frameNumber = default(long?);
                statistics.RegisterGoodFrame(chrono, frameNumber);
                var frameInterval = mSession.Statistics.GetPrimarySyncAccumulator();
                dragNum = mCurrentCaptureFrame.GetPrimaryDuration();
                frameInterval.AddMeasurement(dragNum.TotalSeconds);
                if (mCompoundVideoMode.HasSecondaryChannel)
                {
                    var frameInterval2 = mSession.Statistics.GetSecondarySyncAccumulator();
                    dragNum = mCurrentCaptureFrame.GetSecondaryDuration();
                    frameInterval2.AddMeasurement(dragNum.TotalSeconds);
                }
            }

            // The previous frame is queued only now, one frame late, and the consumer is woken.
            if (mPreviousCaptureFrame != null)
            {
                mDataCaptureFrameQueue.Enqueue(mPreviousCaptureFrame);
                mDataCaptureAddRequestSignal.Set();
            }

            ++mPreviousCaptureFrameIndex;
            mPreviousCaptureFrame = mCurrentCaptureFrame;

            // An empty pool means the consumer is behind. The underrun is reported once, and
            // further data is dropped because current stays null.
            if (!TryTakeFreeFrame(out mCurrentCaptureFrame))
            {
                mCurrentCaptureFrame = null;
                RaiseException(new EncodeBufferUnderrunException());
            }
        }

        /// <summary>
        /// Threshold for accepting the first frame, linear in chronometer time and clamped to both
        /// bounds: at 0 ms it equals the minimum, and at 333 ms or later the maximum. At 30 fps and
        /// 166.5 ms the ratio is 0.5, giving 83,333*0.5 + 333,333*0.5 = 208,333 ticks, about 20.8
        /// ms.
        /// </summary>
        private TimeSpan GetChronometerMinimumValueTensed()
        {
            var dragNum = mChronometer.Value;
            var chronometerTimeRatio = dragNum.TotalMilliseconds / 333.0;

            dragNum = mMinChronometerTimestamp;
            var chronometerMinimumValue1 = dragNum.Ticks*(1.0 - chronometerTimeRatio);

            dragNum = mMaxChronometerTimestamp;
            var chronometerMinimumValue2 = chronometerMinimumValue1 + dragNum.Ticks*chronometerTimeRatio;

            dragNum = mMinChronometerTimestamp;
            var chronometerMinimumValue3 = dragNum.Ticks;

            dragNum = mMaxChronometerTimestamp;
            return new TimeSpan((long) Math.Round(Math.Max(chronometerMinimumValue3, Math.Min(dragNum.Ticks, chronometerMinimumValue2))));
        }

        private void SoundSource_SoundDataReady(object sender, SoundDataReadyArgs e)
        {
            if (!mIsCapturing)
                return;
            if (e.Data == null || e.DataLength == 0)
                return;

            // Audio is stamped with its arrival time before the lock and appended to whichever
            // frame is current; audio that arrives with no current frame is lost.
            var chronometerValue = mChronometer.Value;
            lock (mLockObject)
            {
                if (mCurrentCaptureFrame == null)
                    return;

                mCurrentCaptureFrame.AppendScratch(e.Data, e.DataLength, chronometerValue);
            }
        }

        private void SkeletonSourceSkeletonDataReady(object sender, SkeletonDataReadyArgs e)
        {
            if (!mIsCapturing || e.SkeletonFrame == null)
                return;

            IVideoSource videoSource;
            int sourceIndex;

            var chronometerValue = mChronometer.Value;
            lock (mLockObject)
            {
                if (mCurrentCaptureFrame == null)
                    return;
                videoSource = sender as IVideoSource;
                if (videoSource == null)
                    return;
                sourceIndex = mVideoSources.IndexOf(videoSource);
                if (sourceIndex < 0)
                    return;
                var skeletonSource = sender as cymeRo.Base.Tracking.ISkeletonSource;
                // Writers exist only when all sources are skeleton sources; the null-conditional
                // keeps a null array from throwing.
                var skeletonWriter = mSkeletonBinaryWriters?[sourceIndex];
                if (skeletonSource != null && skeletonWriter != null)
                {
                    skeletonWriter.Write(e.SkeletonFrame);
                    // The serialized skeleton is flushed into the current frame's optional buffer
                    // for this source.
                    mCurrentCaptureFrame.TransformOptionalFrame(sourceIndex, new CompoundVideoBuffers.BufferTransform(buffer => skeletonWriter.Flush(buffer, 0)), chronometerValue);
                    var actorHeightData = skeletonSource.GetActorHeights(e.SkeletonFrame);
                    mSession.SetActorHeights(sourceIndex, actorHeightData);
                    var tPoseData = skeletonSource.GetActorTPoseData(e.SkeletonFrame);
                    // mPreviousCaptureFrameIndex + 1 is the index the current frame will receive
                    // when CaptureFrameDone moves it to previous.
                    mSession.SetActorTPoses(sourceIndex, tPoseData, mPreviousCaptureFrameIndex + 1);
                }
            }
        }

        /// <summary>
        /// Called by the consumer thread after a wait timeout. While capture runs it retries the
        /// lock every 100 ms, logs the frame state and then throws RecordingHangException; the
        /// consumer's catch reports it.
        /// </summary>
        private void HandleFailedToPickCaptureFrame()
        {
            // Stop holds the lock while it joins this thread, so once capture has stopped the
            // stall is not reported and the thread goes on to drain its queue.
            bool lockTaken = false;
            while (mIsCapturing && !(lockTaken = Monitor.TryEnter(mLockObject, 100)))
            {
            }
            if (!lockTaken)
                return;
            try
            {
                // Both branches end in the same exception; this flag only decides whether it is
                // thrown inside the try or after the lock is released.
                var isDiagnosticStall = mPreviousCaptureFrame == null && mCurrentCaptureFrame != null && !mCurrentCaptureFrame.ArePrimaryFramesReady();
                var builder = new StringBuilder("FailedToPickCaptureFrame");
                builder.AppendLine();
                builder.AppendFormat("previous frame {0}", !ReferenceEquals(mPreviousCaptureFrame, null));
                builder.AppendLine();
                builder.AppendFormat("current frame {0}", !ReferenceEquals(mCurrentCaptureFrame, null));
                if (!ReferenceEquals(mCurrentCaptureFrame, null))
                {
                    builder.AppendLine();
                    builder.AppendFormat("current frame elapsed {0}ms", mCurrentCaptureFrame.GetPrimaryDuration().TotalMilliseconds);
                    builder.AppendLine();
                    builder.AppendFormat("current frame video ready flags {0}", string.Join(", ", mVideoSources.Select((s, i) => mCurrentCaptureFrame.HasFrameData(true, i))));
                    if (mCompoundVideoMode.HasSecondaryChannel)
                    {
                        builder.AppendLine();
                        builder.AppendFormat("current frame prev video ready {0}ms", mCurrentCaptureFrame.GetSecondaryDuration().TotalMilliseconds);
                        builder.AppendLine();
                        builder.AppendFormat("current frame prev video ready flags {0}", string.Join(", ", mVideoSources.Select((s, i) => mCurrentCaptureFrame.HasFrameData(false, i))));
                    }
                }
                mTraceWriter.Warning(builder.ToString());
                if (isDiagnosticStall)
                    throw new RecordingHangException();
            }
            finally
            {
                Monitor.Exit(mLockObject);
            }
            throw new RecordingHangException();
        }

        public Action<Exception> ErrorHandler
        {
            get
            {
                // Reads and writes are locked, so RaiseException sees a consistent handler from
                // any thread.
                lock (mExceptionCallbackGuard)
                    return mExceptionCallback;
            }
            set
            {
                lock (mExceptionCallbackGuard)
                    mExceptionCallback = value;
            }
        }

        public void Fail(string message)
        {
            // Wakes the consumer's wait, then reports the message through the once-per-run
            // handler.
            mDataCaptureExitRequestSignal.Set();
            RaiseException(new Exception(message));
        }

        private void RaiseException(Exception exception)
        {
            // Test and set happen under the guard, so concurrent failures from the callbacks and
            // the consumer yield one report.
            lock (mExceptionCallbackGuard)
            {
                if (mExceptionHandled)
                    return;
                mExceptionHandled = true;
            }
            // The handler is read through the property after the guard is released and passed to
            // DelegateHelper.InvokeAsync; with no handler the exception is only marked as handled.
            var exceptionCallback = ErrorHandler;
            if (exceptionCallback != null)
                DelegateHelper.InvokeAsync(exceptionCallback, exception);
        }

        private void MainEngine_StatusChanged(object sender, EventArgs e)
        {
            // Status changes matter only during capture: a video source leaving Streaming or a
            // gyro source leaving Tracking fails the run.
            if (!mIsCapturing)
                return;

            var videoSource = sender as IVideoSource;
            if (videoSource != null)
            {
                if (videoSource.Status != VideoSourceStatus.Streaming)
                    RaiseException(new InvalidOperationException(ResourceStrings.GetLocalizedString4()));
            }
            else
            {
                var gyroSource = sender as IGyroSource;
                if (gyroSource != null && gyroSource.Status != GyroSourceStatus.Tracking)
                    RaiseException(new InvalidOperationException(ResourceStrings.GetLocalizedString4()));
            }
        }

        private void MainEngine_InternalExceptionRaised(Exception exception)
        {
            RaiseException(exception);
        }

        /// <summary>
        /// Skeleton events are subscribed only for sources that implement ISkeletonSource.
        /// </summary>
        private void AddVideoSourceCallbacks(IVideoSource videoSource)
        {
            videoSource.PrimaryFrameReady += VideoSource_PrimaryFrameReady;
            videoSource.SecondaryFrameReady += VideoSource_SecondaryFrameReady;
            videoSource.StatusChanged += MainEngine_StatusChanged;
            var skeletonSource = videoSource as cymeRo.Base.Tracking.ISkeletonSource;
            if (skeletonSource != null)
                skeletonSource.SkeletonDataReady += SkeletonSourceSkeletonDataReady;
        }

        private void AddGyroSourceCallbacks(IGyroSource gyroSource)
        {
            gyroSource.StatusChanged += MainEngine_StatusChanged;
        }

        /// <summary>
        /// Mirrors AddVideoSourceCallbacks; each handler removed here must match one that was
        /// added.
        /// </summary>
        private void RemoveVideoSourceCallbacks(IVideoSource videoSource)
        {
            videoSource.PrimaryFrameReady -= VideoSource_PrimaryFrameReady;
            videoSource.SecondaryFrameReady -= VideoSource_SecondaryFrameReady;
            videoSource.StatusChanged -= MainEngine_StatusChanged;
            var skeletonSource = videoSource as cymeRo.Base.Tracking.ISkeletonSource;
            if (skeletonSource != null)
                skeletonSource.SkeletonDataReady -= SkeletonSourceSkeletonDataReady;
        }

        private void RemoveGyroSourceCallbacks(IGyroSource gyroSource)
        {
            gyroSource.StatusChanged -= MainEngine_StatusChanged;
        }
    }
}
