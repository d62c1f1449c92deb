/*
 * Wraps one depth camera as a video source: it validates and stores a mode, runs a background
 * thread that reads frames through the SDK sense manager, and raises primary (depth) and secondary
 * (color) frame events. Control state (current mode, thread, status changes) is guarded by
 * syncRoot. The streaming thread publishes the active mode, fields of view and projection under
 * syncStreamingContext so callers can read them while frames flow. The expected call order is
 * Init, then StartStreaming, then optionally UpdateCoordinateMapping while streaming, then
 * StopStreaming, Deinit and Dispose. Failures on the thread turn the status into Error, and the
 * next Init clears that state.
 */
using System;
using System.Linq;
using System.Threading;
using System.Diagnostics;
using System.Collections.Generic;
using cytaRia;
using zalleLixMath;
using cymeRo.Base;
using cymeRo.Base.VideoSource;
using cymeRo.Base.Helpers;
using zalleLixDepthSensorCalibration;

namespace cymeRo.RealSense
{
    /// <summary>
    /// Represents R200 and SR300 sensor.
    /// </summary>
    internal sealed class RealSenseVideoSource : IDepthSensor
    {
        /// <summary>
        /// Per-device trace writer whose category includes the device id, so log lines from several
        /// connected sensors can be told apart.
        /// </summary>
        private readonly TraceWriter trace;

        /// <summary>Indicates current status of the video source.</summary>
        /// <remarks>Not None if and only if the component is initialized.</remarks>
        private readonly StatusAndErrorMessagePair<VideoSourceStatus> statusAndError;

        /// <summary>Guards access to everything below.</summary>
        private readonly object syncRoot = new object();

        /// <summary>
        /// Session, implementation and device identity are fixed at construction; Loop uses the
        /// session and device info to build and filter a new sense manager for each streaming run.
        /// </summary>
        private readonly PXCMSession session;
        private readonly PXCMSession.ImplDesc implDesc;
        private readonly PXCMCapture.DeviceInfo deviceInfo;
        /// <summary>
        /// Built from the stream profiles given to the constructor; it is the only source for
        /// SupportedModes and DefaultMode.
        /// </summary>
        private readonly ModeTree modeTree;

        /// <summary>
        /// Null whenever no thread has been started or after StopStreamingThread has joined or
        /// aborted it.
        /// </summary>
        private Thread streamingThread;
        /// <summary>
        /// Manual-reset, so once set it stays signalled until StartStreaming resets it for the next
        /// thread.
        /// </summary>
        private readonly ManualResetEvent stopEvent = new ManualResetEvent(false);

        /// <summary>
        /// Guards the streaming* fields, which the streaming thread writes and other threads read;
        /// when both locks are needed, syncRoot is taken first, as UpdateCoordinateMapping does.
        /// </summary>
        private readonly object syncStreamingContext = new object();
        private VideoMode streamingMode;
        /// <summary>
        /// Only streamingProjection is cleared when the thread ends, so the mode and fields of view
        /// keep answering for the last streamed mode.
        /// </summary>
        private PXCMPointF32 streamingDepthFieldOfView;
        private PXCMPointF32 streamingColorFieldOfView;
        private PXCMProjection streamingProjection;

        private VideoMode currentMode;
        /// <summary>
        /// Both are rebuilt only by UpdateCoordinateMapping; a failed or skipped update leaves the
        /// previous value in place.
        /// </summary>
        private IDepthToCameraSpaceTable depthToCameraSpaceTable;
        private IDepthToColorApproximation depthToColorApproximation;

        public RealSenseVideoSource(PXCMSession session, PXCMSession.ImplDesc implDesc, PXCMCapture.DeviceInfo deviceInfo,
            IReadOnlyList<PXCMCapture.Device.StreamProfileSet> profiles)
        {
            this.trace = new TraceWriter(string.Format("{0} [Device={1}]", typeof(RealSenseVideoSource).FullName, deviceInfo.did));
            this.statusAndError = new StatusAndErrorMessagePair<VideoSourceStatus>(this, VideoSourceStatus.Error);
            this.session = session;
            this.implDesc = implDesc;
            this.deviceInfo = deviceInfo;
            this.modeTree = new ModeTree(profiles);

            // A freshly built source reports Deinitialized until Init succeeds.
            this.statusAndError.SetNonErrorStatus(VideoSourceStatus.Deinitialized);
        }

        #region IVideoSource interface

        /// <inheritdoc/>
        public void Dispose()
        {
            lock (this.syncRoot)
            {
                // The thread is stopped before the status becomes None, so no frame event or error
                // from the thread can follow the final status change.
                StopStreamingThread();
                statusAndError.SetNonErrorStatus(VideoSourceStatus.None);
            }
        }

        /// <inheritdoc/>
        public PXCMCapture.DeviceInfo DeviceInfo { get { return deviceInfo; } }

        /// <inheritdoc/>
        public IEnumerable<VideoMode> SupportedModes { get { return modeTree.Modes; } }

        /// <inheritdoc/>
        public VideoMode DefaultMode { get { return modeTree.DefaultMode; } }

        /// <inheritdoc/>
        public bool Init(VideoMode mode)
        {
            this.trace.Information("Start initialization for mode {0}.", mode);

            lock (this.syncRoot)
            {
                // A thread that failed has already ended its loop, but its Thread object is still
                // stored; stopping it here clears that before a new mode is taken.
                if (this.Status == VideoSourceStatus.Error)
                {
                    this.trace.Information("Recovering from previous error.");
                    this.StopStreamingThread();
                }

                // Membership uses VideoMode equality against the modes built by modeTree; an
                // unsupported mode leaves the current mode and status unchanged.
                if (!this.SupportedModes.Contains(mode))
                {
                    this.trace.Warning("Could not initialize: mode is not supported.");
                    return false;
                }

                this.CurrentMode = mode;

                this.statusAndError.SetNonErrorStatus(VideoSourceStatus.Idle);
                this.trace.Information("Initialization was successful.");
                return true;
            }
        }

        /// <inheritdoc/>
        public bool StartStreaming()
        {
            lock (this.syncRoot)
            {
                // Any running thread is stopped first, so at most one streaming thread exists at a
                // time.
                this.StopStreamingThread();
                this.streamingThread = new Thread(() =>
                {
                    // CurrentMode is read on the new thread, which blocks on syncRoot until
                    // StartStreaming releases it. If no mode was ever set, Loop fails on the null
                    // mode, and its catch turns the status into Error.
                    this.Loop(this.CurrentMode);
                })
                {
                    Name = "Intel RealSense Streaming",
                    IsBackground = true,
                };
                // Reset must happen after StopStreamingThread set the event, otherwise the new
                // loop would see the old signal and exit at once.
                this.stopEvent.Reset();

                this.trace.Information("Starting capture thread.");

                // Status is set before Start so that an error the thread reports early is not
                // overwritten by Streaming afterwards.
                this.statusAndError.SetNonErrorStatus(VideoSourceStatus.Streaming);
                this.streamingThread.Start();
                return true;
            }
        }

        /// <inheritdoc/>
        public void StopStreaming()
        {
            lock (this.syncRoot)
            {
                this.StopStreamingThread();

                // Only Streaming falls back to Idle; an Error raised by the thread is kept so it
                // stays visible.
                if (this.Status == VideoSourceStatus.Streaming)
                    this.statusAndError.SetNonErrorStatus(VideoSourceStatus.Idle);
            }

            this.trace.Information("Stopped streaming.");
        }

        /// <inheritdoc/>
        public void Deinit()
        {
            lock (this.syncRoot)
            {
                // StopStreaming takes syncRoot again; Monitor locks are re-entrant, so this nested
                // call does not block.
                this.StopStreaming();
                // Error and None (after Dispose) are left alone; every other state becomes
                // Deinitialized.
                if (this.Status != VideoSourceStatus.Error && this.Status != VideoSourceStatus.None)
                    this.statusAndError.SetNonErrorStatus(VideoSourceStatus.Deinitialized);
            }

            this.trace.Information("Deinitialized.");
        }

        /// <inheritdoc/>
        public VideoMode CurrentMode
        {
            get
            {
                lock (this.syncRoot)
                {
                    return this.currentMode;
                }
            }
            private set
            {
                lock (this.syncRoot)
                {
                    this.currentMode = value;
                }
            }
        }

        /// <inheritdoc/>
        public VideoSourceStatus Status { get { return this.statusAndError.Status; } }

        /// <inheritdoc/>
        public string ErrorMessage { get { return this.statusAndError.ErrorMessage; } }

        /// <inheritdoc/>
        public event EventHandler StatusChanged
        {
            add { this.statusAndError.Changed += value; }
            remove { this.statusAndError.Changed -= value; }
        }

        /// <summary>
        /// Not locked; it only sets or clears the warning text on the shared status object.
        /// </summary>
        internal void SetMultupleDevicesAreConnectedToThisPC(bool multiple)
        {
            if (multiple)
                this.statusAndError.SetWarning(Properties.Resources.MultipleSensors);
            else
                this.statusAndError.ClearWarning();
        }
        #endregion

        #region UI properties
        /// <inheritdoc/>
        public bool HasBuiltInPropertyDialog { get { return false; } }

        /// <inheritdoc/>
        public bool ShowBuiltInPropertyDialog(IntPtr hwndOwner, int x, int y) { return false; }

        /// <inheritdoc/>
        public string ModelName { get { return this.deviceInfo.name; } }

        /// <summary>
        /// Built once from the assembly's short name; the same image path is returned whatever
        /// device model is connected.
        /// </summary>
        private static readonly string r200ImageResourceName = string.Format("/{0};component/Properties/r200.jpg",
                typeof(RealSenseVideoSource).Assembly.GetName().Name);

        /// <inheritdoc/>
        public string ModelImageResourceName { get { return r200ImageResourceName; } }

        /// <inheritdoc/>
        public string DevicePath { get { return this.deviceInfo.did; } }
        #endregion

        #region IPropertyHolder interface
        /// <inheritdoc/>
        public IEnumerable<IProperty> AllProperties { get { return new IProperty[0]; } }

        /// <inheritdoc/>
        public bool SetProperty(IProperty property, object value) { return false; }

        /// <inheritdoc/>
        public object GetProperty(IProperty property) { return null; }

        /// <inheritdoc/>
        public bool IsPropertyEnabled(IProperty property) { return false; }
        #endregion

        #region IDepthSensor implementation

        /// <inheritdoc/>
        public double? GetHorizontalFieldOfViewInDegrees(ChannelDescriptor channel)
        {
            // The primary channel is the depth stream and the secondary one the color stream, as
            // Loop enables them; x holds the horizontal angle. Null comes back before any
            // streaming run or for a channel matching neither.
            lock (this.syncStreamingContext)
            {
                if (this.streamingMode != null)
                {
                    if (this.streamingMode.PrimaryChannelDescriptor == channel)
                        return this.streamingDepthFieldOfView.x;
                    if (this.streamingMode.SecondaryChannelDescriptor == channel)
                        return this.streamingColorFieldOfView.x;
                }
                return null;
            }
        }

        /// <inheritdoc/>
        public double? GetVerticalFieldOfViewInDegrees(ChannelDescriptor channel)
        {
            // Same lookup as the horizontal version, but y holds the vertical angle.
            lock (this.syncStreamingContext)
            {
                if (this.streamingMode != null)
                {
                    if (this.streamingMode.PrimaryChannelDescriptor == channel)
                        return this.streamingDepthFieldOfView.y;
                    if (this.streamingMode.SecondaryChannelDescriptor == channel)
                        return this.streamingColorFieldOfView.y;
                }
                return null;
            }
        }

        /// <inheritdoc/>
        public IDepthToCameraSpaceTable DepthToCameraSpaceTable
        {
            get { lock (this.syncRoot) { return this.depthToCameraSpaceTable; } }
        }

        /// <inheritdoc/>
        public IDepthToColorApproximation DepthToColorApproximation
        {
            get { lock (this.syncRoot) { return this.depthToColorApproximation; } }
        }

        /// <inheritdoc/>
        public void UpdateCoordinateMapping()
        {
            // Both updates need the projection published by a running Loop; called outside
            // streaming, each one logs a warning and keeps its previous result.
            lock (this.syncRoot)
            {
                this.UpdateDepthToColorApproximationIfNeeded();
                this.UpdateDepthToCameraSpaceTableIfNeeded();
            }
        }

        private void UpdateDepthToColorApproximationIfNeeded()
        {
            // The whole computation runs under syncStreamingContext, so Loop's finally block
            // cannot clear and dispose the projection while the mapper is still using it.
            lock (this.syncStreamingContext)
            {
                if (this.streamingMode == null || this.streamingProjection == null)
                {
                    this.trace.Warning("UpdateDepthToColorApproximationIfNeeded() should be called during streaming");
                    return;
                }

                // A depth-only mode has no color stream, so the existing approximation is left
                // untouched.
                if (this.streamingMode.SecondaryChannelDescriptor == null)
                    return;

                this.trace.Information("Updating depthToColorApproximation...");

                VideoResolution depthResolution = this.streamingMode.PrimaryChannelDescriptor.Resolution;
                VideoResolution colorResolution = this.streamingMode.SecondaryChannelDescriptor.Resolution;

                // The approximator compares depth and color image sizes and samples the projection
                // through DepthToColorMapper; the numeric arguments are passed through unchanged.
                this.depthToColorApproximation = new DepthToColorApproximator(
                    new SensorCameraInfo(depthResolution.Width, depthResolution.Height),
                    new SensorCameraInfo(colorResolution.Width, colorResolution.Height),
                    new DepthToColorMapper(this.streamingProjection, this.trace))
                        .Approximate(1800, 500, 1800, 20, 10, 10);

                this.trace.Information("Depth-to-color approximation:\n{0}", this.depthToColorApproximation.FormatAsString());
            }
        }

        private void UpdateDepthToCameraSpaceTableIfNeeded()
        {
            VideoResolution depthResolution;
            Vector2d[] table;
            PXCMPoint3DF32[] vertices;

            lock (this.syncStreamingContext)
            {
                if (this.streamingMode == null || this.streamingProjection == null)
                {
                    this.trace.Warning("UpdateDepthToCameraSpaceTableIfNeeded() should be called during streaming");
                    return;
                }

                this.trace.Information("Updating DepthToCameraSpaceTable...");

                depthResolution = this.streamingMode.PrimaryChannelDescriptor.Resolution;
                // Arrays are indexed row-major, k = yd * Width + xd; for a 640-wide image, pixel
                // (3, 2) goes to index 1283.
                table = new Vector2d[depthResolution.TotalPixels];

                vertices = new PXCMPoint3DF32[depthResolution.TotalPixels];
                var depthPixels = new PXCMPoint3DF32[depthResolution.TotalPixels];
                int k = 0;
                for (int yd = 0; yd < depthResolution.Height; ++yd)
                {
                    for (int xd = 0; xd < depthResolution.Width; ++xd)
                    {
                        // Every pixel gets the same depth; dividing the returned x and y by z
                        // below gives a per-pixel ray on the z = 1 plane.
                        depthPixels[k++] = new PXCMPoint3DF32(xd, yd, 1000);
                    }
                }
                // The projection call stays inside the lock because the projection object belongs
                // to the streaming thread; the division work below runs after the lock is
                // released.
                pxcmStatus status = this.streamingProjection.ProjectDepthToCamera(depthPixels, vertices);

                // On failure the method returns before building a table, so the previous table is
                // kept.
                if (status.IsError())
                {
                    this.trace.Information("Cannot update DepthToCameraSpaceTable: ProjectDepthToCamera() returns {0}", status);
                    return;
                }
            }

            int unmapped = 0;
            for (int i = 0; i < depthResolution.TotalPixels; ++i)
            {
                PXCMPoint3DF32 point = vertices[i];
                // Vertices with z below 1 count as unmapped and keep the default (0, 0) entry of
                // the new array.
                if (point.z < 1)
                {
                    unmapped++;
                    continue;
                }
                // For example, a vertex (250, -100, 1000) is stored as (0.25, -0.1).
                table[i] = new Vector2d(point.x / point.z, point.y / point.z);
            }

            this.depthToCameraSpaceTable = new DepthToCameraSpaceTable(depthResolution.Width, depthResolution.Height, table);
            this.trace.Information("Updated DepthToCameraSpaceTable (count of unmapped pixels: {0})", unmapped);
        }

        /// <inheritdoc/>
        public event EventHandler<FrameReadyArgs> PrimaryFrameReady;

        /// <inheritdoc/>
        public event EventHandler<FrameReadyArgs> SecondaryFrameReady;
        #endregion

        /// <summary>
        /// Callers hold syncRoot. Frame handlers run on the streaming thread, so a handler that
        /// waits on syncRoot during this join stalls until the 2000 ms limit aborts the thread.
        /// </summary>
        private void StopStreamingThread()
        {
            if (this.streamingThread != null)
            {
                this.trace.Information("Set stop event and join streaming thread.");

                this.stopEvent.Set();
                // The thread gets 2000 ms to see the stop event and leave its loop; after that it
                // is aborted.
                ThreadHelper.JoinOrAbort(this.streamingThread, 2000);
                if (ThreadHelper.IsAborted(this.streamingThread))
                {
                    trace.Warning("Streaming thread ({0}) could not end within 2 seconds. It has been aborted.", this.streamingThread.ManagedThreadId);
                }
                this.streamingThread = null;
            }
        }

        private void Loop(VideoMode mode)
        {
            this.trace.Information("Started streaming thread.");

            try
            {
                // A fresh sense manager is created for each run and disposed when the run ends,
                // whether it stops normally or fails.
                using (PXCMSenseManager senseManager = session.CreateSenseManager())
                {
                    if (senseManager == null)
                        throw new SystemException("Cannot create SenseManager");

                    // Limits capture to this source's device, which matters when several sensors
                    // are connected.
                    senseManager.captureManager.FilterByDeviceInfo(this.deviceInfo);

                    // enable the streams
                    senseManager.EnableStream(PXCMCapture.StreamType.STREAM_TYPE_DEPTH,
                        mode.PrimaryChannelDescriptor.Resolution.Width, mode.PrimaryChannelDescriptor.Resolution.Height,
                        mode.FramesPerSecond);

                    // The color stream is enabled only for modes that have a secondary channel,
                    // and it uses the same frame rate as depth.
                    if (mode.SecondaryChannelDescriptor != null)
                        senseManager.EnableStream(PXCMCapture.StreamType.STREAM_TYPE_COLOR,
                            mode.SecondaryChannelDescriptor.Resolution.Width, mode.SecondaryChannelDescriptor.Resolution.Height,
                            mode.FramesPerSecond);

                    // initialize the pipeline
                    pxcmStatus status = senseManager.Init();
                    // Init errors are thrown so the catch below records them as the source's Error
                    // status; warnings are only logged.
                    if (status.IsError())
                    {
                        this.trace.Error("Init() returns " + status);
                        throw new SystemException("Init() returns " + status);
                    }
                    if (status.IsWarning())
                        this.trace.Warning("Init() returns " + status);

                    // Device properties go back to their defaults and mirroring is turned off for
                    // each new run.
                    senseManager.captureManager.device.ResetProperties(PXCMCapture.StreamType.STREAM_TYPE_ANY);
                    senseManager.captureManager.device.SetMirrorMode(PXCMCapture.Device.MirrorMode.MIRROR_MODE_DISABLED);


                    // Field of view https://software.intel.com/sites/landingpage/realsense/camera-sdk/v1.1/documentation/html/manual_initialization__device.html
                    PXCMPointF32 depthFieldOfView = senseManager.captureManager.device.QueryDepthFieldOfView();
                    PXCMPointF32 colorFieldOfView = senseManager.captureManager.device.QueryColorFieldOfView();
                    // The projection is owned by this run: it is published under the lock, then
                    // cleared and disposed in the finally block.
                    var projection = senseManager.captureManager.device.CreateProjection();

                    try
                    {
                        lock (this.syncStreamingContext)
                        {
                            this.streamingMode = mode;
                            this.streamingDepthFieldOfView = depthFieldOfView;
                            this.streamingColorFieldOfView = colorFieldOfView;
                            this.streamingProjection = projection;
                        }

                        // Frame timestamps are milliseconds since this run's pipeline finished
                        // setting up.
                        var sw = Stopwatch.StartNew();
                        // Buffers are allocated once per run and refilled on each frame; the
                        // secondary buffer is null for depth-only modes.
                        var primaryFrameData = new DataBuffer(mode.PrimaryChannelDescriptor);
                        var secondaryFrameData = mode.SecondaryChannelDescriptor != null ?
                            new DataBuffer(mode.SecondaryChannelDescriptor) : null;
                        // The stop event is polled without waiting; the frame wait below bounds
                        // how long a stop request can go unseen.
                        while (!this.stopEvent.WaitOne(0))
                        {
                            status = senseManager.AcquireFrame(false, 1000);

                            // A timeout is not an error; the loop goes back and checks the stop
                            // event again.
                            if (status == pxcmStatus.PXCM_STATUS_EXEC_TIMEOUT)
                                continue;

                            if (status.IsError())
                            {
                                trace.Error("AcquireFrame returns " + status);
                                throw new SystemException("AcquireFrame returns " + status);
                            }

                            // Read right after the frame arrives, so both events of one frame
                            // carry the same time.
                            long timeStampMs = sw.ElapsedMilliseconds;

                            // Query the frame. We will:
                            // get depth and color
                            PXCMCapture.Sample querySample = senseManager.QuerySample();
                            // Depth is read as raw depth and color as RGB32; when color is not
                            // enabled its image or buffer is null and the helper does nothing.
                            bool primaryFrameUpdated = this.UpdateDataBufferFromImage(querySample.depth, PXCMImage.PixelFormat.PIXEL_FORMAT_DEPTH_RAW, primaryFrameData);
                            this.UpdateDataBufferFromImage(querySample.color, PXCMImage.PixelFormat.PIXEL_FORMAT_RGB32, secondaryFrameData);

                            // The frame is released after the data is copied but before handlers
                            // run, so slow handlers do not hold on to the SDK frame.
                            senseManager.ReleaseFrame();

                            this.RaiseFrameReady(timeStampMs, this.PrimaryFrameReady, primaryFrameData, primaryFrameUpdated);
                            this.RaiseFrameReady(timeStampMs, this.SecondaryFrameReady, secondaryFrameData, primaryFrameUpdated);
                        }
                    }
                    finally
                    {
                        // The projection is cleared under the lock before disposal, so
                        // UpdateCoordinateMapping either finishes with it first or sees null and
                        // returns.
                        lock (this.syncStreamingContext)
                        {
                            this.streamingProjection = null;
                        }
                        projection.Dispose();
                    }
                }
            }
            catch (ThreadAbortException)
            {
                // Rethrown so that an abort from StopStreamingThread is not recorded as an Error
                // status.
                throw;
            }
            catch (Exception ex)
            {
                this.trace.Warning(ex, "Exception in streaming thread.");
                // Any other failure ends the thread and puts the source into Error; the next Init
                // then clears the dead thread.
                this.statusAndError.SetError(ex);
            }
            this.trace.Information("Stopped streaming thread.");
        }

        /// <summary>
        /// Converts image to the buffer.
        /// </summary>
        /// <param name="srcImage">Source image.</param>
        /// <param name="srcFormat">Source format.</param>
        /// <param name="dstBuffer">Destination buffer.</param>
        /// <returns>true if everything worked actually, false otherwise.</returns>
        private bool UpdateDataBufferFromImage(PXCMImage srcImage, PXCMImage.PixelFormat srcFormat, DataBuffer dstBuffer)
        {
            // Returns false when the stream is absent (no image) or the mode has no buffer for it.
            if (srcImage == null || dstBuffer == null)
                return false;

            PXCMImage.ImageData imageData;
            // AcquireAccess converts to the requested pixel format; access is released only when
            // it was granted and data came back.
            pxcmStatus status = srcImage.AcquireAccess(PXCMImage.Access.ACCESS_READ, srcFormat, out imageData);

            if (!status.IsError() && imageData != null)
            {
                dstBuffer.FillFrom(imageData);
                srcImage.ReleaseAccess(imageData);
                return true;
            }
            return false;
        }

        private void RaiseFrameReady(
            long timeStampMs, EventHandler<FrameReadyArgs> handler, DataBuffer buffer, bool updated)
        {
            // The handler arrives as an argument, so the null check and the call use the same
            // delegate value; it runs on the streaming thread, and nothing is raised for frames
            // that were not filled.
            if (updated && buffer != null && handler != null)
            {
                var args = new FrameReadyArgs(
                    buffer.Data, buffer.Resolution, buffer.Format, timeStampMs);

                handler(this, args);
            }
        }
    }
}
