/*
 * Wraps one OpenNI device as a depth sensor. The constructor opens the device and its depth stream
 * and tries to add a color stream. Init matches the requested landscape or portrait mode to a
 * native sensor mode and sizes the frame buffers. StartStreaming starts the streams and a
 * background thread that polls for frames. Each frame whose size matches its buffer is copied, or
 * rotated for portrait modes, into a reused array and raised through PrimaryFrameReady (depth) or
 * SecondaryFrameReady (color). The expected order is Init, StartStreaming, StopStreaming or
 * Deinit, then Dispose, and an Error status makes the next Init tear down and reopen the device.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading;
using zalleLixDepthSensorCalibration;
using cytaRia;
using cytaRia.Imaging;
using zalleLixMath;
using cymeRo.Base;
using cymeRo.Base.Helpers;
using cymeRo.Base.VideoSource;
using cymeRo.Xtion2.Properties;
using OpenNIWrapper;
using VideoMode = cymeRo.Base.VideoSource.VideoMode;

namespace cymeRo.Xtion2
{
    /// <summary>
    /// Status moves through Ready (device open), Initialized (mode set) and Streaming (thread
    /// running), back down on StopStreaming or Deinit, to Unknown on Dispose, and to Error on open
    /// failures, exceptions while applying modes or starting or stopping streams, and capture
    /// failures or timeouts.
    /// </summary>
    internal sealed class Xtion2VideoSource : IDepthSensor
    {
        /// <summary>
        /// Guards device and stream lifetime, currentMode, the field-of-view values, the coordinate
        /// table and status transitions; the capture thread takes it only to set an error status.
        /// </summary>
        private readonly object syncObj = new object();
        /// <summary>
        /// Kept separate from syncObj so the per-frame read of buffer and orientation does not
        /// contend with public calls that hold syncObj.
        /// </summary>
        private readonly object syncBuffers = new object();
        private readonly TraceWriter trace;
        private readonly StatusAndErrorMessagePair<VideoSourceStatus> statusAndError;
        private readonly string connectionString;
        /// <summary>
        /// Set by StopStreamingThread and reset by StartStreaming before a new thread starts; the
        /// capture loop polls it every 5 ms.
        /// </summary>
        private readonly ManualResetEvent stopEvent = new ManualResetEvent(false);

        private readonly DeviceInfo deviceInfo;
        private Device device;
        private VideoStream depthStream;
        private VideoStream colorStream;

        private VideoMode currentMode;
        private double? horizontalDepthFieldOfViewDegrees;
        private double? verticalDepthFieldOfViewDegrees;
        /// <summary>
        /// Sized by Init at 2 bytes per depth pixel; frames whose DataSize differs are dropped.
        /// </summary>
        private byte[] depthBuffer;
        /// <summary>
        /// 3 bytes per RGB pixel, or null when there is no color stream or the mode has no
        /// secondary channel, in which case color frames are dropped.
        /// </summary>
        private byte[] colorBuffer;
        /// <summary>
        /// True when the requested depth resolution is taller than wide; tells both frame handlers
        /// to rotate.
        /// </summary>
        private bool isVertical;

        private Thread thread;

        private IDepthToCameraSpaceTable depthToCameraSpaceTable;

        private IDepthToColorApproximation depthToColorApproximation;

        public static readonly VideoDeviceModelInfo DeviceModel =
            new VideoDeviceModelInfo(Resources.ProviderName, true, true,
                $"/{typeof(Xtion2VideoSource).Assembly.GetName().Name};component/Properties/xtion2.jpg");

        /// <summary>
        /// Landscape base modes: QVGA depth at 30 fps with or without VGA RGB color. SupportedModes
        /// adds a rotated portrait copy of each.
        /// </summary>
        private static readonly IEnumerable<VideoMode> allModes = new[]
        {
            new VideoMode(30, new ChannelDescriptor(VideoFormat.Depth,
                VideoResolution.QVGA), new ChannelDescriptor(VideoFormat.BitmapRgb24, VideoResolution.VGA)),
            new VideoMode(30, new ChannelDescriptor(VideoFormat.Depth,
                VideoResolution.QVGA))
        };

        private static readonly BooleanProperty autoExposureProperty = new BooleanProperty("Auto Exposure", true);

        /// <summary>
        /// Passes autoExposureProperty as its linked auto property, which IsPropertyEnabled reads
        /// to report manual exposure disabled while auto exposure is on.
        /// </summary>
        private static readonly RangeProperty exposureProperty =
            new RangeProperty("Exposure", 4, 0, 8, 1, autoExposureProperty);

        private static readonly BooleanProperty autoWhiteBalanceProperty =
            new BooleanProperty("Auto White Balance", true);

        private static readonly IEnumerable<IProperty> allProperties = new IProperty[]
        {
            autoExposureProperty,
            exposureProperty,
            autoWhiteBalanceProperty
        };

        /// <summary>
        /// How long the capture loop may go without a handled depth frame before it reports the
        /// sensor as disconnected; color frames do not reset it.
        /// </summary>
        private static readonly TimeSpan waitingFrameTimeout = TimeSpan.FromSeconds(3.0);

        /// <summary>
        /// Opens the device immediately; a failure does not throw but leaves Status at Error with
        /// the not-connected message.
        /// </summary>
        public Xtion2VideoSource(DeviceInfo deviceInfo)
        {
            this.deviceInfo = deviceInfo;
            connectionString = deviceInfo.Uri;
            trace = new TraceWriter($"{nameof(Xtion2VideoSource)} [{connectionString}]");
            statusAndError = new StatusAndErrorMessagePair<VideoSourceStatus>(this, VideoSourceStatus.Error);
            CreateContextIfNeeded();
        }

        /// <summary>
        /// Opens device and depth stream only when no device is held, and any failure there
        /// releases whatever was opened and sets Error. The color stream is optional: failing to
        /// create it only leaves colorStream null.
        /// </summary>
        private void CreateContextIfNeeded()
        {
            if (device == null)
            {
                try
                {
                    if (!deviceInfo.IsValid)
                    {
                        statusAndError.SetError(Resources.SensorIsNotConnected);
                        return;
                    }

                    device = deviceInfo.OpenDevice();
                    if (!device.IsValid)
                    {
                        // Releasing here drops the half-opened device, so the next call starts
                        // again from a null device.
                        ReleaseContext();
                        statusAndError.SetError(Resources.SensorIsNotConnected);
                        return;
                    }

                    depthStream = device.CreateVideoStream(Device.SensorType.Depth);
                    if (!depthStream.IsValid)
                    {
                        ReleaseContext();
                        statusAndError.SetError(Resources.SensorIsNotConnected);
                        return;
                    }
                }
                catch (Exception ex)
                {
                    trace.Warning(ex, "Cannot initialize context");
                    ReleaseContext();
                    statusAndError.SetError(Resources.SensorIsNotConnected);
                    return;
                }
            }

            try
            {
                // This runs every time it is called, including when the device already exists, so
                // an existing colorStream is kept and a new one is created only when none is held.
                colorStream = colorStream ?? device.CreateVideoStream(Device.SensorType.Color);
                if (colorStream.IsValid == false)
                {
                    colorStream = null;
                }
            }
            catch (Exception ex)
            {
                trace.Warning(ex, "Cannot create color stream");
                colorStream = null;
            }

            // Also reached when the device was already open, so a call from Init puts the status
            // back to Ready before Init sets Initialized.
            statusAndError.SetNonErrorStatus(VideoSourceStatus.Ready);
        }

        /// <summary>
        /// Stops streams before disposing the device and nulls each field, so CreateContextIfNeeded
        /// reopens everything next time; it does not touch the capture thread, so callers stop that
        /// first.
        /// </summary>
        private void ReleaseContext()
        {
            colorStream?.Stop();
            colorStream = null;
            depthStream?.Stop();
            depthStream = null;
            device?.Dispose();
            device = null;
        }

        /// <summary>
        /// Only a held device leads to stopping the thread and releasing; Unknown is set in every
        /// case, and Deinit leaves that status alone.
        /// </summary>
        public void Dispose()
        {
            lock (syncObj)
            {
                if (device != null)
                {
                    StopStreamingThread();
                    ReleaseContext();

                    trace.Information("Disposed");
                }

                statusAndError.SetNonErrorStatus(VideoSourceStatus.Unknown);
            }
        }

        /// <summary>
        /// Returns false without changing status for an unsupported mode or an unmatched native
        /// mode, and sets Error only when opening the device or applying a mode fails.
        /// </summary>
        public bool Init(VideoMode mode)
        {
            trace.Information("Start initialization for mode {0}.", mode);
            lock (syncObj)
            {
                // A prior error may have left a running thread or a dead device, so both are torn
                // down and CreateContextIfNeeded reopens from scratch.
                if (Status == VideoSourceStatus.Error)
                {
                    trace.Information("Recovering from previous error.");
                    StopStreamingThread();
                    ReleaseContext();
                }

                CreateContextIfNeeded();
                if (Status == VideoSourceStatus.Error)
                {
                    return false;
                }

                // SupportedModes holds four entries, the two base modes and their rotations, so a
                // portrait request with 240 by 320 depth is accepted here.
                if (SupportedModes.Contains(mode) == false)
                {
                    trace.Warning("Could not initialize: mode is not supported.");
                    return false;
                }

                CurrentMode = mode;
                try
                {
                    // Example: a portrait 240 by 320 depth request becomes 320 by 240 before the
                    // native modes are searched.
                    var resolution = mode.PrimaryChannelDescriptor.Resolution;
                    if (IsVertical(resolution))
                    {
                        resolution = Rotate(resolution);
                    }

                    // The sensor only knows landscape modes, so portrait requests are matched
                    // against the rotated (landscape) size. Only 1 mm depth pixels are accepted
                    // because frames are published as Depth and the buffer holds 2 bytes per
                    // pixel.
                    var depthMode = device.GetSensorInfo(Device.SensorType.Depth).GetSupportedVideoModes().FirstOrDefault(m => m.IsValid && m.Fps == mode.FramesPerSecond && m.Resolution.Width == resolution.Width && m.Resolution.Height == resolution.Height &&
                         m.DataPixelFormat == OpenNIWrapper.VideoMode.PixelFormat.Depth1Mm);
                    if (depthMode == null)
                    {
                        trace.Warning("Depth mode is not supported by this depth sensor");
                        return false;
                    }

                    depthStream.VideoMode = depthMode;
                    // Both streams get mirroring switched on here, written only when it reads
                    // false.
                    if (depthStream.Mirroring == false)
                    {
                        depthStream.Mirroring = true;
                    }

                    // Color is configured only when the stream exists and the mode asks for it;
                    // with a color-less mode colorBuffer below becomes null, so any color frames
                    // are dropped.
                    if (colorStream != null && mode.SecondaryChannelDescriptor != null)
                    {
                        var colorResolution = mode.SecondaryChannelDescriptor.Resolution;
                        if (IsVertical(colorResolution))
                        {
                            colorResolution = Rotate(colorResolution);
                        }

                        var colorMode = device.GetSensorInfo(Device.SensorType.Color)
                            .GetSupportedVideoModes()
                            .FirstOrDefault(m => m.IsValid && m.Fps == mode.FramesPerSecond && m.Resolution.Width == colorResolution.Width &&
                                 m.Resolution.Height == colorResolution.Height &&
                                 m.DataPixelFormat == OpenNIWrapper.VideoMode.PixelFormat.Rgb888);

                        if (colorMode == null)
                        {
                            trace.Warning("Color mode is not supported by this depth sensor");
                            return false;
                        }

                        colorStream.VideoMode = colorMode;
                        if (colorStream.Mirroring == false)
                        {
                            colorStream.Mirroring = true;
                        }
                    }

                    device.ImageRegistration = Device.ImageRegistrationMode.Off;
                    device.DepthColorSyncEnabled = false;

                    // OpenNI reports fields of view in radians; for example 1.0 rad becomes about
                    // 57.3 degrees.
                    horizontalDepthFieldOfViewDegrees = ToDegrees(depthStream.HorizontalFieldOfView);
                    verticalDepthFieldOfViewDegrees = ToDegrees(depthStream.VerticalFieldOfView);
                    // In portrait the published image is rotated, so its horizontal extent is the
                    // sensor's vertical one and the two values swap.
                    if (IsVertical(mode.PrimaryChannelDescriptor.Resolution))
                    {
                        var tmp = horizontalDepthFieldOfViewDegrees;
                        horizontalDepthFieldOfViewDegrees = verticalDepthFieldOfViewDegrees;
                        verticalDepthFieldOfViewDegrees = tmp;
                    }
                }
                catch (Exception ex)
                {
                    statusAndError.SetError(ex);
                    trace.Warning(ex, "Could not initialize: exception while setting mode for depth stream.");
                    return false;
                }

                // Buffers are replaced by new arrays under syncBuffers, so a handler that already
                // took the old reference finishes with it while later frames see the new size.
                lock (syncBuffers)
                {
                    isVertical = IsVertical(mode.PrimaryChannelDescriptor.Resolution);
                    // Example: portrait QVGA depth is 240 by 320 = 76800 pixels, so 153600 bytes,
                    // the same as landscape because rotation keeps the pixel count.
                    depthBuffer = new byte[2 * mode.PrimaryChannelDescriptor.Resolution.TotalPixels];
                    colorBuffer = (colorStream != null && mode.SecondaryChannelDescriptor != null)
                        ? new byte[3 * mode.SecondaryChannelDescriptor.Resolution.TotalPixels]
                        : null;
                }

                statusAndError.SetNonErrorStatus(VideoSourceStatus.Initialized);
                trace.Information("Initialization was successful.");
                return true;
            }
        }

        /// <summary>
        /// Example: pi/2 gives 90.0; the float angle is widened to double before the division.
        /// </summary>
        private static double ToDegrees(float angle)
        {
            return 180.0 * angle / Math.PI;
        }

        /// <summary>
        /// Stops streaming but keeps the device and streams open, so Init can be called again
        /// without reopening; the fields of view are cleared to null.
        /// </summary>
        public void Deinit()
        {
            lock (syncObj)
            {
                StopStreaming();

                horizontalDepthFieldOfViewDegrees = null;
                verticalDepthFieldOfViewDegrees = null;

                // Error and Unknown states are kept, so that a later Init can see it must
                // recover or reopen.
                if (Status != VideoSourceStatus.Error && Status != VideoSourceStatus.Unknown)
                {
                    statusAndError.SetNonErrorStatus(VideoSourceStatus.Ready);
                }
            }

            trace.Information("Deinitialized.");
        }

        /// <summary>
        /// Swaps width and height of both channels and keeps the frame rate; a missing secondary
        /// channel stays null.
        /// </summary>
        private static VideoMode Rotate(VideoMode videoMode)
        {
            return new VideoMode(videoMode.FramesPerSecond, Rotate(videoMode.PrimaryChannelDescriptor),
                Rotate(videoMode.SecondaryChannelDescriptor));
        }

        private static ChannelDescriptor Rotate(ChannelDescriptor cd)
        {
            return cd == null ? null : new ChannelDescriptor(cd.Format, Rotate(cd.Resolution));
        }

        private static VideoResolution Rotate(VideoResolution vr)
        {
            return new VideoResolution(vr.Height, vr.Width);
        }

        /// <summary>
        /// Square resolutions count as landscape.
        /// </summary>
        private static bool IsVertical(VideoResolution r)
        {
            return r.Height > r.Width;
        }
        #region IVideoSource Members

        /// <summary>
        /// Yields the two landscape modes followed by their rotated portrait forms, which are built
        /// anew on each enumeration.
        /// </summary>
        public IEnumerable<VideoMode> SupportedModes => allModes.Concat(allModes.Select(m => Rotate(m)));

        /// <summary>
        /// The first entry: QVGA depth with VGA color at 30 fps.
        /// </summary>
        public VideoMode DefaultMode => allModes.First();

        /// <summary>
        /// Read and written under syncObj; only Init assigns it.
        /// </summary>
        public VideoMode CurrentMode
        {
            get
            {
                lock (syncObj)
                {
                    return currentMode;
                }
            }

            private set
            {
                lock (syncObj)
                {
                    currentMode = value;
                }
            }
        }

        public VideoSourceStatus Status => statusAndError.Status;

        public string ErrorMessage => statusAndError.ErrorMessage;

        public event EventHandler StatusChanged
        {
            add { statusAndError.Changed += value; }
            remove { statusAndError.Changed -= value; }
        }

        public string ModelName => DeviceModel.Name;

        public string ModelImageResourceName => DeviceModel.ImageResourceName;

        public string DevicePath => connectionString;

        public bool RequiresSoloBackgroundEvaluation => true;

        public IEnumerable<IProperty> AllProperties => allProperties;

        /// <summary>
        /// Matches by reference against the static property objects; without a color stream or
        /// camera settings each returns its declared default, and an unknown property gives null.
        /// </summary>
        public object GetProperty(IProperty property)
        {
            lock (syncObj)
            {
                if (ReferenceEquals(property, autoExposureProperty))
                {
                    return colorStream?.CameraSettings?.AutoExposure ?? autoExposureProperty.DefaultValue;
                }

                if (ReferenceEquals(property, exposureProperty))
                {
                    return colorStream?.CameraSettings?.Exposure ?? exposureProperty.DefaultValue;
                }

                if (ReferenceEquals(property, autoWhiteBalanceProperty))
                {
                    return colorStream?.CameraSettings?.AutoWhiteBalance ?? autoWhiteBalanceProperty.DefaultValue;
                }

                return null;
            }
        }

        /// <summary>
        /// Returns false without touching the camera when there is no color stream, the value
        /// cannot be cast to the property's type, it fails the property's own check, or the
        /// property is not one of the three known ones.
        /// </summary>
        public bool SetProperty(IProperty property, object value)
        {
            lock (syncObj)
            {
                if (colorStream == null)
                {
                    return false;
                }

                if (property is RangeProperty)
                {
                    if (!RangeProperty.TryCastValue(value, out int intVal))
                    {
                        return false;
                    }

                    value = intVal;
                }
                else if (property is BooleanProperty)
                {
                    if (!BooleanProperty.TryCastValue(value, out bool boolVal))
                    {
                        return false;
                    }

                    value = boolVal;
                }

                if (!property.IsValueCorrect(value))
                {
                    return false;
                }

                if (ReferenceEquals(property, autoExposureProperty))
                {
                    colorStream.CameraSettings.AutoExposure = (bool)value;
                }
                else if (ReferenceEquals(property, exposureProperty))
                {
                    colorStream.CameraSettings.Exposure = (int)value;
                }
                else if (ReferenceEquals(property, autoWhiteBalanceProperty))
                {
                    colorStream.CameraSettings.AutoWhiteBalance = (bool)value;
                }
                else
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Disabled when there is no color stream, or when the property's auto property currently
        /// reads true; for example Exposure is disabled while Auto Exposure is on. GetProperty
        /// takes syncObj again, which Monitor allows on the same thread.
        /// </summary>
        public bool IsPropertyEnabled(IProperty property)
        {
            lock (syncObj)
            {
                if (colorStream == null)
                {
                    return false;
                }

                var auto = property.AutoModeProperty;
                if (auto != null && (bool)GetProperty(auto))
                {
                    return false;
                }
            }

            return true;
        }

        public bool ShowBuiltInPropertyDialog(IntPtr hwndOwner, int x, int y)
        {
            return false;
        }

        public bool HasBuiltInPropertyDialog => false;

        /// <summary>
        /// Only the depth channel of the current mode has a value, set by Init and cleared by
        /// Deinit; the color channel and any other descriptor give null.
        /// </summary>
        public double? GetHorizontalFieldOfViewInDegrees(ChannelDescriptor channel)
        {
            lock (syncObj)
            {
                if (channel == currentMode?.PrimaryChannelDescriptor)
                {
                    return horizontalDepthFieldOfViewDegrees;
                }

                if (channel == currentMode?.SecondaryChannelDescriptor)
                {
                    return default;
                }
            }

            return default;
        }

        public double? GetVerticalFieldOfViewInDegrees(ChannelDescriptor channel)
        {
            lock (syncObj)
            {
                if (channel == currentMode?.PrimaryChannelDescriptor)
                {
                    return verticalDepthFieldOfViewDegrees;
                }

                if (channel == currentMode?.SecondaryChannelDescriptor)
                {
                    return default;
                }
            }

            return default;
        }

        /// <summary>
        /// Call after Init, since building the table reads CurrentMode and the configured depth
        /// stream.
        /// </summary>
        public void UpdateCoordinateMapping()
        {
            lock (syncObj)
            {
                depthToCameraSpaceTable = GetDepthToCameraSpaceTable();
                depthToColorApproximation = (colorStream == null || currentMode?.SecondaryChannelDescriptor == null)
                    ? null
                    : CalculateDepthToColorApproximation();
            }
        }

        public IDepthToCameraSpaceTable DepthToCameraSpaceTable
        {
            get
            {
                lock (syncObj)
                {
                    return depthToCameraSpaceTable;
                }
            }
        }

        public IDepthToColorApproximation DepthToColorApproximation
        {
            get
            {
                lock (syncObj)
                {
                    return depthToColorApproximation;
                }
            }
        }

        /// <summary>
        /// For each landscape sensor pixel, asks OpenNI for the world point at 1000 mm depth and
        /// stores x/z and y/z; for example a point (100, -50, 1000) stores (0.1, -0.05). Any
        /// conversion failure makes the whole table null.
        /// </summary>
        private IDepthToCameraSpaceTable GetDepthToCameraSpaceTable()
        {
            var resolution = CurrentMode.PrimaryChannelDescriptor.Resolution;
            var vert = IsVertical(resolution);
            if (vert)
            {
                resolution = Rotate(resolution);
            }

            var table = new Vector2d[resolution.TotalPixels];
            for (var y = 0; y < resolution.Height; ++y)
            {
                var pos = y * resolution.Width;
                for (var x = 0; x < resolution.Width; ++x)
                {
                    if (CoordinateConverter.ConvertDepthToWorld(depthStream, x, y, 1000f, out var wx, out var wy, out var wz) != OpenNI.Status.Ok)
                    {
                        return null;
                    }

                    table[pos++] = new Vector2d(wx / wz, wy / wz);
                }
            }

            // In portrait the table is filled in landscape order and then rotated to line up with
            // the rotated depth frames.
            if (vert)
            {
                var rotated = new Vector2d[resolution.TotalPixels];
                RotateTable(table, rotated, resolution.Width, resolution.Height);
                table = rotated;
                resolution = Rotate(resolution);
            }

            return new DepthToCameraSpaceTable(resolution.Width, resolution.Height, table);
        }

        /// <summary>
        /// Turns a width by height table into a height by width one: source (xx, yy) goes to row
        /// width-1-xx, column yy, and each vector (x, y) becomes (-y, x). With width 320 and height
        /// 240, source (0, 0) lands at index 0 + 319*240 = 76560.
        /// </summary>
        private static void RotateTable(Vector2d[] srcTable, Vector2d[] dstTable, int width, int height)
        {
            for (var yy = 0; yy < height; ++yy)
            {
                for (var xx = 0; xx < width; ++xx)
                {
                    var rev = width - 1 - xx;
                    var v = srcTable[xx + yy * width];
                    dstTable[yy + rev * height] = new Vector2d(-v.Y, v.X);
                }
            }
        }

        private IDepthToColorApproximation CalculateDepthToColorApproximation()
        {
            return null;
        }
        #endregion

        #region IDeviceProvider Members
        public event EventHandler<FrameReadyArgs> PrimaryFrameReady;

        public event EventHandler<FrameReadyArgs> SecondaryFrameReady;

        /// <summary>
        /// Needs a prior successful Init, since it uses depthStream and currentMode. Any earlier
        /// capture thread is stopped first so only one runs; a depth start other than Ok becomes an
        /// exception and an Error status, and color starts only when the mode has a color channel
        /// and the stream exists.
        /// </summary>
        public bool StartStreaming()
        {
            lock (syncObj)
            {
                StopStreamingThread();
                if (Status == VideoSourceStatus.Error)
                {
                    return false;
                }

                try
                {
                    var status = depthStream.Start();
                    if (status != OpenNI.Status.Ok)
                    {
                        throw new Exception($"Cannot start depth streaming. Error code: {status}.");
                    }

                    if (currentMode.SecondaryChannelDescriptor != null && colorStream != null)
                    {
                        colorStream.Start();
                    }
                }
                catch (Exception ex)
                {
                    statusAndError.SetError(ex);
                    trace.Warning(ex, "Cannot start depth streaming");
                    return false;
                }

                thread = new Thread(Loop)
                {
                    Name = "Astra sensor",
                    IsBackground = true
                };
                // Reset before the thread starts, because StopStreamingThread left it set and the
                // loop would otherwise exit at once.
                stopEvent.Reset();

                trace.Information("Starting capture thread.");
                thread.Start();

                statusAndError.SetNonErrorStatus(VideoSourceStatus.Streaming);
                trace.Information("Started streaming.");
                return true;
            }
        }

        /// <summary>
        /// The thread is joined before the streams stop, so the loop is no longer reading them;
        /// only Streaming drops back to Initialized, so an Error set by the loop is kept.
        /// </summary>
        public void StopStreaming()
        {
            lock (syncObj)
            {
                StopStreamingThread();

                try
                {
                    depthStream?.Stop();
                    colorStream?.Stop();
                    if (Status == VideoSourceStatus.Streaming)
                    {
                        statusAndError.SetNonErrorStatus(VideoSourceStatus.Initialized);
                    }

                    trace.Information("Stopped streaming.");
                }
                catch (Exception ex)
                {
                    statusAndError.SetError(ex);
                    trace.Warning(ex, "Cannot stop depth streaming");
                }
            }
        }

        /// <summary>
        /// Called only with syncObj held. Waits up to 2000 ms for the loop to see the stop event
        /// and exit; if the thread ends aborted instead, that is logged.
        /// </summary>
        private void StopStreamingThread()
        {
            if (thread != null)
            {
                trace.Information("Set stop event and join capture thread.");
                stopEvent.Set();
                ThreadHelper.JoinOrAbort(thread, 2000);

                if (ThreadHelper.IsAborted(thread))
                {
                    trace.Warning("Capture thread ({0}) could not end within 2 seconds. It has been aborted.",
                        thread.ManagedThreadId);
                }

                thread = null;
            }
        }

        /// <summary>
        /// Polls both streams every 5 ms until stopEvent is set. An exception while reading ends
        /// the loop with Error, and so does waitingFrameTimeout passing without a handled depth
        /// frame; a depth frame of the wrong size counts as none. Depth frames every 33 ms keep
        /// pushing the deadline 3 s ahead.
        /// </summary>
        private void Loop()
        {
            trace.Information("Started capture thread.");

            try
            {
                var sw = Stopwatch.StartNew();
                var timeout = sw.Elapsed.Add(waitingFrameTimeout);
                while (stopEvent.WaitOne(5) == false)
                {
                    var hadFrame = false;

                    try
                    {
                        if (depthStream?.IsFrameAvailable() ?? false)
                        {
                            using (var frame = depthStream.ReadFrame())
                            {
                                hadFrame = HandleDepthFrame(frame);
                            }
                        }

                        if (colorStream?.IsFrameAvailable() ?? false)
                        {
                            using (var frame = colorStream.ReadFrame())
                            {
                                HandleColorFrame(frame);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        trace.Warning(ex, "Exception while waiting for a next frame.");
                        lock (syncObj)
                        {
                            statusAndError.SetError(Resources.SensorIsNotConnected);
                        }

                        break;
                    }

                    if (hadFrame)
                    {
                        timeout = sw.Elapsed.Add(waitingFrameTimeout);
                    }
                    else if (sw.Elapsed > timeout)
                    {
                        trace.Warning("Timeout while waiting for a next frame.");
                        lock (syncObj)
                        {
                            statusAndError.SetError(Resources.SensorIsNotConnected);
                            break;
                        }
                    }
                }
            }
            catch (ThreadAbortException)
            {
                // Rethrown so an abort from StopStreamingThread is not logged as an ordinary
                // failure below.
                throw;
            }
            catch (Exception ex)
            {
                trace.Warning(ex, "Exception in capture thread.");
            }

            trace.Information("Stopped capture thread.");
        }

        /// <summary>
        /// Copies a depth frame into depthBuffer only when its byte count equals the buffer length,
        /// which rejects frames of a size other than the one Init allocated for, and returns true
        /// once the event is raised. The same array is passed on every frame, so handlers must copy
        /// any data they keep past the call.
        /// </summary>
        private unsafe bool HandleDepthFrame(VideoFrameRef depthFrame)
        {
            if (depthFrame?.IsValid == true)
            {
                byte[] buf;
                bool vert;
                // Buffer and flag are read together so each frame sees a matching pair even if
                // Init replaces them.
                lock (syncBuffers)
                {
                    buf = depthBuffer;
                    vert = isVertical;
                }

                if (buf != null && depthFrame.DataSize == buf.Length)
                {
                    var w = depthFrame.VideoMode.Resolution.Width;
                    var h = depthFrame.VideoMode.Resolution.Height;
                    fixed (byte* pb = buf)
                    {
                        if (vert)
                        {
                            ImageTransformations.Rotate90Right2BytesPerPixel(
                                (void*)depthFrame.Data, w, h, pb);
                        }
                        else
                        {
                            Buffer.MemoryCopy((void*)depthFrame.Data, pb, buf.Length, depthFrame.DataSize);
                        }
                    }

                    // OpenNI timestamps are in microseconds; dividing by 1000 gives milliseconds,
                    // for example 2500000 becomes 2500.
                    var t = (long)(depthFrame.Timestamp / 1000);

                    // Width and height come from the native landscape frame and swap after
                    // rotation, so a 320 by 240 frame is published as 240 by 320.
                    if (vert)
                    {
                        var tmp = w;
                        w = h;
                        h = tmp;
                    }

                    var args = new FrameReadyArgs(buf, new VideoResolution(w, h),
                        VideoFormat.Depth, t, depthFrame.FrameIndex);

                    PrimaryFrameReady?.Invoke(this, args);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Follows the same path as HandleDepthFrame for RGB888 frames at 3 bytes per pixel, raised
        /// through SecondaryFrameReady.
        /// </summary>
        private unsafe bool HandleColorFrame(VideoFrameRef colorFrame)
        {
            if (colorFrame?.IsValid == true)
            {
                byte[] buf;
                bool vert;
                lock (syncBuffers)
                {
                    buf = colorBuffer;
                    // Orientation comes from the depth channel, which matches the color channel
                    // because rotated modes rotate both channels together.
                    vert = isVertical;
                }

                if (buf != null && colorFrame.DataSize == buf.Length)
                {
                    var w = colorFrame.VideoMode.Resolution.Width;
                    var h = colorFrame.VideoMode.Resolution.Height;
                    fixed (byte* pb = buf)
                    {
                        if (vert)
                        {
                            ImageTransformations.Rotate90Right3BytesPerPixel(
                                (void*)colorFrame.Data, w, h, pb);
                        }
                        else
                        {
                            Buffer.MemoryCopy((void*)colorFrame.Data, pb, buf.Length, colorFrame.DataSize);
                        }
                    }

                    var t = (long)(colorFrame.Timestamp / 1000);

                    if (vert)
                    {
                        var tmp = w;
                        w = h;
                        h = tmp;
                    }

                    var args = new FrameReadyArgs(buf, new VideoResolution(w, h),
                        VideoFormat.BitmapRgb24, t, colorFrame.FrameIndex);

                    SecondaryFrameReady?.Invoke(this, args);
                    return true;
                }
            }

            return false;
        }
        #endregion
    }
}
