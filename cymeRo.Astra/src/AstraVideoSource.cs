/*
 * Wraps an OpenNI depth sensor as a depth video source, with color taken from a separate webcam
 * source when one is available and otherwise from the device's own color stream. The constructor
 * and Init both call CreateContextIfNeeded, which opens the device and picks the color source, and
 * that choice in turn decides SupportedModes. Init then configures the streams, the coordinate
 * mapper and the frame buffers. StartStreaming runs a background capture loop that copies each
 * frame into a reused buffer and raises PrimaryFrameReady for depth and SecondaryFrameReady for
 * color. Public members serialize on syncObj, while the capture thread only briefly takes
 * syncBuffers to fetch the current buffers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using zalleLixDepthSensorCalibration;
using cytaRia;
using zalleLixMath;
using cymeRo.Base;
using cymeRo.Base.Helpers;
using cymeRo.Base.VideoSource;
using cymeRo.Base.VideoSource.Helpers;
using cymeRo.Astra.Properties;
using OpenNIWrapper;
using Math = System.Math;
using VideoMode = cymeRo.Base.VideoSource.VideoMode;

namespace cymeRo.Astra
{
    internal sealed class AstraVideoSource : IDepthSensor
    {
        /// <summary>
        /// Model description shared by all instances; the image resource path is built from this
        /// assembly's own name, so it keeps resolving if the assembly is renamed.
        /// </summary>
        public static readonly VideoDeviceModelInfo DeviceModel =
            new VideoDeviceModelInfo(Resources.AstraModelName, 
                                     supportsColor: true, 
                                     supportsDepth: true, 
                                     imageResourceName: "/" + typeof(AstraVideoSource).Assembly.GetName().Name + ";component/Properties/astra.jpg");

        /// <summary>
        /// Compared against the OpenNI color mode's pixel format after an int cast, when Init picks
        /// a mode for the built-in color stream.
        /// </summary>
        private const int YuyvPixelFormat = 205;

        /// <summary>
        /// Depth-only mode: 30 fps at VGA. It is the last entry of every mode list, so depth
        /// without color is always offered.
        /// </summary>
        private static readonly VideoMode vga30fpsMode = new VideoMode(30, new ChannelDescriptor(VideoFormat.Depth, VideoResolution.VGA));
        /// <summary>
        /// Depth plus JPEG color; ChooseWebCamMode also uses its secondary channel as the template
        /// that a webcam mode must match.
        /// </summary>
        private static readonly VideoMode vgaWithRgb30fpsModeJpeg = new VideoMode(30, new ChannelDescriptor(VideoFormat.Depth, VideoResolution.VGA),
                                                                                      new ChannelDescriptor(VideoFormat.Jpeg, VideoResolution.VGA));
        private static readonly VideoMode vgaWithRgb30fpsModeYuyv = new VideoMode(30, new ChannelDescriptor(VideoFormat.Depth, VideoResolution.VGA),
                                                                                      new ChannelDescriptor(VideoFormat.Yuyv, VideoResolution.VGA));
        /// <summary>
        /// Each list puts the color mode first, so DefaultMode (the first entry) includes color
        /// whenever a color source exists.
        /// </summary>
        private static readonly IEnumerable<VideoMode> noRgbModes = new[] { vga30fpsMode };
        private static readonly IEnumerable<VideoMode> webCamModes = new[] { vgaWithRgb30fpsModeJpeg, vga30fpsMode };
        private static readonly IEnumerable<VideoMode> yuvCamModes = new[] { vgaWithRgb30fpsModeYuyv, vga30fpsMode };
        /// <summary>
        /// The capture loop raises an error if no depth frame has been accepted for this long.
        /// </summary>
        private static readonly TimeSpan waitingFrameTimeout = TimeSpan.FromSeconds(3);

        /// <summary>
        /// Guards device, streams, mode, mapper and webcam state; every public entry point takes it
        /// for its whole body.
        /// </summary>
        private readonly object syncObj = new object();
        /// <summary>
        /// Held separately from syncObj, so the capture thread can fetch the buffer references
        /// without waiting on a long Init or Stop that holds syncObj.
        /// </summary>
        private readonly object syncBuffers = new object();
        /// <summary>
        /// Manual-reset signal for the capture loop; StopStreamingThread sets it and StartStreaming
        /// resets it before a new thread starts.
        /// </summary>
        private readonly ManualResetEvent stopEvent = new ManualResetEvent(false);
        private readonly TraceWriter trace;
        private readonly StatusAndErrorMessagePair<VideoSourceStatus> statusAndError;
        private readonly string connectionString;
        private readonly IWebCamVideoSourceEnumerator webCamVideoSourceProvider;

        private readonly DeviceInfo deviceInfo;

        private Device device;
        private VideoStream depthStream;
        private VideoStream colorStream;
        private VideoMode currentMode;
        private double? horizontalDepthFieldOfViewDegrees;
        private double? verticalDepthFieldOfViewDegrees;
        private CoordinateMapper coordinateMapper;
        private bool isDefaultMapper;
        /// <summary>
        /// Reused per-frame copy targets, replaced only by Init; each handler copies a frame in
        /// only when its byte size equals the buffer length.
        /// </summary>
        private byte[] depthBuffer, colorBuffer;
        private Thread thread;
        private IDepthToCameraSpaceTable depthToCameraSpaceTable;
        private IDepthToColorApproximation depthToColorApproximation;
        private IVideoSource webCam;

        public string ModelName { get; } = DeviceModel.Name;

        /// <summary>
        /// Opens the device right away, so Status, SupportedModes and ModelName reflect the
        /// hardware as soon as construction ends.
        /// </summary>
        public AstraVideoSource(DeviceInfo deviceInfo, IWebCamVideoSourceEnumerator webCamVideoSourceProvider)
        {
            this.webCamVideoSourceProvider = webCamVideoSourceProvider;
            this.deviceInfo = deviceInfo;
            connectionString = deviceInfo.Uri;
            statusAndError = new StatusAndErrorMessagePair<VideoSourceStatus>(this, VideoSourceStatus.Error);
            trace = new TraceWriter($"{nameof(AstraVideoSource)} [{connectionString}]");

            CreateContextIfNeeded();

            // The model name is replaced only when the device opened and reports one; otherwise
            // the shared DeviceModel name stays.
            if (device != null && OpenNIHelpers.TryGetModelName(device, out var overrideModelName))
            {
                ModelName = overrideModelName;
            }
        }

        /// <summary>
        /// Opens the device and the depth stream only when no device is held, then chooses the
        /// color source. Each depth-side failure releases whatever was opened, sets the
        /// SensorIsNotConnected error and returns before the webcam step. On success the status
        /// ends as Ready.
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

                    // ReleaseContext is needed here because device is already assigned; without it
                    // the next call would see a non-null device and skip reopening.
                    if (!device.IsValid)
                    {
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
                    trace.Warning(ex, $"Cannot initialize context");
                    ReleaseContext();
                    statusAndError.SetError(Resources.SensorIsNotConnected);
                    return;
                }
            }

            // The webcam is rebuilt when missing or in error. The WebCam setter turns a source
            // without a usable mode into null, which falls through to the built-in color stream
            // below.
            if (WebCam == null || WebCam.Status == VideoSourceStatus.Error)
            {
                WebCam = webCamVideoSourceProvider.CreateAstraVideoSource(deviceInfo.Uri);
            }

            // The device's own color stream is used only when there is no webcam. A color stream
            // that is invalid or throws is dropped, which leaves depth-only modes instead of
            // failing.
            if (WebCam == null)
            {
                try
                {
                    colorStream = colorStream ?? device.CreateVideoStream(Device.SensorType.Color);
                    if (!colorStream.IsValid)
                    {
                        colorStream = null;
                    }
                }
                catch (Exception ex)
                {
                    trace.Warning(ex, $"Cannot create color stream");
                    colorStream = null;
                }
            }

            statusAndError.SetNonErrorStatus(VideoSourceStatus.Ready);
        }

        /// <summary>
        /// Stops the streams before disposing the device that owns them. Assigning null to WebCam
        /// also unsubscribes the frame handler in the setter.
        /// </summary>
        private void ReleaseContext()
        {
            colorStream?.Stop();
            colorStream = null;

            depthStream?.Stop();
            depthStream = null;

            device?.Dispose();
            device = null;

            WebCam?.Deinit();
            DisposableHelper.SafeDispose(WebCam);
            WebCam = null;
        }

        #region IDisposable Members
        /// <summary>
        /// Status ends as Unknown after disposal.
        /// </summary>
        public void Dispose()
        {
            // The capture thread is stopped first, so it no longer reads from streams that
            // ReleaseContext is about to stop and release.
            lock (syncObj)
            {
                StopStreamingThread();
                ReleaseContext();
                statusAndError.SetNonErrorStatus(VideoSourceStatus.Unknown);
            }
        }
        #endregion

        #region IVideoSource members
        /// <summary>
        /// Brings the source to Initialized for the given mode. An earlier error triggers a full
        /// teardown and reopen. The mode must be in SupportedModes, which depends on the color
        /// source picked while reopening. Any failure returns false; only exceptions during stream
        /// setup also set the Error status.
        /// </summary>
        public bool Init(VideoMode mode)
        {
            trace.Information($"Start initialization for mode {mode}.");

            lock (syncObj)
            {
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

                // VideoMode equality decides this. For example, a depth plus YUYV request fails
                // while a webcam is attached, because only the JPEG list is offered then.
                if (!this.SupportedModes.Contains(mode))
                {
                    trace.Warning($"Could not initialize: mode is not supported.");
                    return false;
                }
                CurrentMode = mode;

                try
                {
                    // Picks the first valid native depth mode with the requested fps and size in
                    // the Depth1Mm pixel format. For the VGA 30 fps mode that means 640x480 at 30
                    // fps with 1 mm depth units.
                    var videoMode = device.GetSensorInfo(Device.SensorType.Depth)
                                          .GetSupportedVideoModes()
                                          .FirstOrDefault(m => m.IsValid
                                                            && m.Fps == mode.FramesPerSecond
                                                            && m.Resolution.Width == mode.PrimaryChannelDescriptor.Resolution.Width
                                                            && m.Resolution.Height == mode.PrimaryChannelDescriptor.Resolution.Height
                                                            && m.DataPixelFormat == OpenNIWrapper.VideoMode.PixelFormat.Depth1Mm);
                    if (videoMode == null)
                    {
                        trace.Warning($"Depth mode is not supported by this depth sensor");
                        return false;
                    }

                    depthStream.VideoMode = videoMode;
                    depthStream.Mirroring = false;

                    // The native color mode is set only when the built-in color stream is in use
                    // and the requested mode includes color. A webcam's color is configured
                    // separately below.
                    if (colorStream != null && mode.SecondaryChannelDescriptor != null)
                    {
                        var colorVideoMode = device.GetSensorInfo(Device.SensorType.Color)
                                                   .GetSupportedVideoModes()
                                                   .FirstOrDefault(m => m.IsValid 
                                                                     && m.Fps == mode.FramesPerSecond 
                                                                     && m.Resolution.Width == mode.SecondaryChannelDescriptor.Resolution.Width 
                                                                     && m.Resolution.Height == mode.SecondaryChannelDescriptor.Resolution.Height
                                                                     && (int) m.DataPixelFormat == YuyvPixelFormat);
                        if (colorVideoMode == null)
                        {
                            trace.Warning($"Color mode is not supported by this depth sensor");
                            return false;
                        }

                        colorStream.VideoMode = colorVideoMode;
                        colorStream.Mirroring = false;
                    }

                    // Hardware registration stays off during normal streaming.
                    // CorrelateWithHardwareRegistration switches it on only briefly while it
                    // measures.
                    device.ImageRegistration = Device.ImageRegistrationMode.Off;

                    // Intrinsics read from the device make the mapper calibrated. Otherwise
                    // built-in defaults are used, the Pro variant when a webcam supplies color,
                    // and isDefaultMapper makes the field-of-view getters and mapping tables treat
                    // the mapper as approximate.
                    if (OpenNIHelpers.TryGetCameraParams(device, out var registeredIntrinsics))
                    {
                        isDefaultMapper = false;
                    }
                    else
                    {
                        registeredIntrinsics = webCam != null ? OBCameraParams.DefaultAstraPro : OBCameraParams.DefaultAstra;
                        isDefaultMapper = true;
                    }

                    // Without a color channel, the mapper's color size falls back to the depth
                    // size, so it is always fully sized.
                    coordinateMapper = new CoordinateMapper(in registeredIntrinsics,
                                                            mode.PrimaryChannelDescriptor.Resolution.Width,
                                                            mode.PrimaryChannelDescriptor.Resolution.Height,
                                                            mode.SecondaryChannelDescriptor?.Resolution.Width ?? mode.PrimaryChannelDescriptor.Resolution.Width,
                                                            mode.SecondaryChannelDescriptor?.Resolution.Height ?? mode.PrimaryChannelDescriptor.Resolution.Height);

                    horizontalDepthFieldOfViewDegrees = ToDegrees(depthStream.HorizontalFieldOfView);
                    verticalDepthFieldOfViewDegrees = ToDegrees(depthStream.VerticalFieldOfView);
                }
                catch (Exception ex)
                {
                    statusAndError.SetError(ex);
                    trace.Warning(ex, $"Could not initialize: exception while setting mode for depth stream.");
                    return false;
                }

                // Two bytes per pixel for both depth and the YUYV color stream. For example, VGA
                // 640x480 gives 614400 bytes. The color buffer stays null when the device's color
                // stream will not run.
                lock (syncBuffers)
                {
                    depthBuffer = new byte[2 * mode.PrimaryChannelDescriptor.Resolution.TotalPixels];
                    colorBuffer = colorStream != null && mode.SecondaryChannelDescriptor != null
                                      ? new byte[2 * mode.SecondaryChannelDescriptor.Resolution.TotalPixels]
                                      : null;
                }

                // The webcam is only initialized from Ready, so a repeated Init leaves an
                // already initialized webcam alone.
                if (mode.SecondaryChannelDescriptor != null && webCam?.Status == VideoSourceStatus.Ready)
                {
                    var webCamMode = ChooseWebCamMode(webCam);
                    if (webCamMode != null)
                    {
                        webCam.Init(webCamMode);
                    }
                }

                statusAndError.SetNonErrorStatus(VideoSourceStatus.Initialized);
                trace.Information($"Initialization was successful.");
                return true;
            }
        }

        /// <summary>
        /// Converts radians to degrees; for example, π/3 rad gives 60.0.
        /// </summary>
        private static double ToDegrees(float angle) => 180.0 * angle / Math.PI;

        /// <summary>
        /// Stops the capture thread and the streams, and deinitializes the webcam unless it is
        /// still in its Ready state. The cached stream field of view is cleared, but the mapper and
        /// buffers stay until the next Init replaces them.
        /// </summary>
        public void Deinit()
        {
            lock (syncObj)
            {
                StopStreaming();

                if (webCam != null && webCam.Status != VideoSourceStatus.Ready)
                {
                    webCam.Deinit();
                }

                horizontalDepthFieldOfViewDegrees = null;
                verticalDepthFieldOfViewDegrees = null;

                // Error and Unknown are kept so a Deinit does not mask a failure or a disposal.
                if (Status != VideoSourceStatus.Error && Status != VideoSourceStatus.Unknown)
                {
                    statusAndError.SetNonErrorStatus(VideoSourceStatus.Ready);
                }
            }
            trace.Information($"Deinitialized.");
        }

        /// <summary>
        /// The color source decides the modes: a webcam gives JPEG color, the built-in stream gives
        /// YUYV color, and neither gives depth only.
        /// </summary>
        public IEnumerable<VideoMode> SupportedModes => WebCam != null ? webCamModes :
                                                        colorStream != null ? yuvCamModes : noRgbModes;
        public VideoMode DefaultMode => SupportedModes.First();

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

        public string ModelImageResourceName => DeviceModel.ImageResourceName;

        public string DevicePath => connectionString;

        public bool RequiresSoloBackgroundEvaluation => true;

        /// <summary>
        /// Camera properties come only from the webcam; without one the list is empty, reads return
        /// null and writes report false.
        /// </summary>
        public IEnumerable<IProperty> AllProperties => WebCam?.AllProperties ?? new IProperty[0];

        public object GetProperty(IProperty property) => WebCam?.GetProperty(property);

        public bool SetProperty(IProperty property, object value) => WebCam?.SetProperty(property, value) ?? false;

        public bool IsPropertyEnabled(IProperty property) => WebCam?.IsPropertyEnabled(property) ?? false;

        public bool ShowBuiltInPropertyDialog(IntPtr hwndOwner, int x, int y) => false;

        public bool HasBuiltInPropertyDialog => false;

        /// <summary>
        /// For depth, a calibrated mapper's value is preferred and the value read from the stream
        /// at Init is the fallback. For color, the mapper's value is used even when it is built
        /// from defaults. Any other channel, or no current mode, gives null.
        /// </summary>
        public double? GetHorizontalFieldOfViewInDegrees(ChannelDescriptor channel)
        {
            lock (syncObj)
            {
                if (channel == currentMode?.PrimaryChannelDescriptor)
                {
                    return !isDefaultMapper && coordinateMapper != null
                               ? coordinateMapper.DepthHorizontalFovDegrees
                               : horizontalDepthFieldOfViewDegrees;
                }
                else if (channel == currentMode?.SecondaryChannelDescriptor)
                {
                    return coordinateMapper?.ColorHorizontalFovDegrees;
                }
            }

            return null;
        }

        public double? GetVerticalFieldOfViewInDegrees(ChannelDescriptor channel)
        {
            lock (syncObj)
            {
                if (channel == currentMode?.PrimaryChannelDescriptor)
                {
                    return !isDefaultMapper && coordinateMapper != null
                               ? coordinateMapper.DepthVerticalFovDegrees
                               : verticalDepthFieldOfViewDegrees;
                }
                else if (channel == currentMode?.SecondaryChannelDescriptor)
                {
                    return coordinateMapper?.ColorVerticalFovDegrees;
                }
            }

            return null;
        }

        /// <summary>
        /// Rebuilds both mapping results under syncObj, so readers of the two properties see a
        /// consistent pair. The depth-to-color approximation is computed only when a color source
        /// exists and the current mode has a color channel.
        /// </summary>
        public void UpdateCoordinateMapping()
        {
            lock (syncObj)
            {
                depthToCameraSpaceTable = GetDepthToCameraSpaceTable();
                depthToColorApproximation = (webCam != null || colorStream != null) && currentMode?.SecondaryChannelDescriptor != null
                                                ? CalculateDepthToColorApproximation()
                                                : null;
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
        /// Returns null unless the mapper uses device-read intrinsics. Otherwise each depth pixel
        /// is projected at 1000 mm and stored as x/z and y/z, in row-major order with index
        /// y*width+x. For example, pixel (5,2) at width 640 lands at 1285.
        /// </summary>
        private IDepthToCameraSpaceTable GetDepthToCameraSpaceTable()
        {
            if (isDefaultMapper || coordinateMapper == null)
            {
                return null;
            }

            var coordinates = new Vector2d[coordinateMapper.DepthWidth * coordinateMapper.DepthHeight];
            for (var y = 0; y < coordinateMapper.DepthHeight; ++y)
            {
                var rowStart = y * coordinateMapper.DepthWidth;
                for (var x = 0; x < coordinateMapper.DepthWidth; ++x)
                {
                    coordinateMapper.DepthToCameraSpace(x, y, 1000, out var cx, out var cy, out var cz);
                    coordinates[rowStart++] = new Vector2d(cx / cz, cy / cz);
                }
            }

            return new DepthToCameraSpaceTable(coordinateMapper.DepthWidth, coordinateMapper.DepthHeight, coordinates);
        }

        /// <summary>
        /// With default intrinsics, the mapper is first corrected by an offset measured against
        /// hardware registration, and that can return null when registration is unsupported. A
        /// calibrated mapper is wrapped with no offset.
        /// </summary>
        private IDepthToColorApproximation CalculateDepthToColorApproximation()
        {
            if (coordinateMapper == null)
            {
                return null;
            }

            var mapper = isDefaultMapper
                             ? CorrelateWithHardwareRegistration(coordinateMapper)
                             : new DepthToColorMapperAdapter(coordinateMapper);

            if (mapper == null)
            {
                return null;
            }

            var depthCamera = new SensorCameraInfo(coordinateMapper.DepthWidth, coordinateMapper.DepthHeight);
            var colorCamera = new SensorCameraInfo(coordinateMapper.ColorWidth, coordinateMapper.ColorHeight);
            var approximator = new DepthToColorApproximator(in depthCamera, in colorCamera, mapper);

            // The approximation is sampled with fixed named parameters and logged, so a trace
            // shows the mapping that was produced.
            var depthToColorApproximation = approximator.Approximate(depthInMillimeters: 1800,
                                                                        stepInMillimeters: 500, 
                                                                           boundsInMillimeters: 1800,
                 
                                                                        neighborColumns: 20,
                                                                        offsetX: 5, offsetY: 5);
            
            trace.Information($"Depth-to-color approximation:\n{depthToColorApproximation.FormatAsString(null)}");

            return depthToColorApproximation;
        }

        /// <summary>
        /// Reports false instead of throwing when the device does not support the requested
        /// registration mode, and in that case leaves the setting unchanged.
        /// </summary>
        private bool SetRegistrationForDepth(bool enabled)
        {
            var value = enabled ? Device.ImageRegistrationMode.DepthToColor : Device.ImageRegistrationMode.Off;
            if (!device.IsImageRegistrationModeSupported(value))
            {
                return false;
            }

            device.ImageRegistration = value;
            return true;
        }

        /// <summary>
        /// Measures the shift between the mapper's software registration and the device's own
        /// depth-to-color registration. Depth is accumulated once with registration on and once
        /// with it off, the unregistered depth is mapped through the mapper, and the two images are
        /// matched within a 30 by 30 search window. The pause before each capture leaves time for
        /// the registration change.
        /// </summary>
        private DepthToColorMapperAdapter CorrelateWithHardwareRegistration(CoordinateMapper mapper)
        {
            if (!SetRegistrationForDepth(true))
            {
                return null;
            }

            Thread.Sleep(100);

            var enabledRegistration = DepthFrameAccumulator.Accumulate(this, 4, 1, 2000);

            // Turning registration back off must succeed, because normal streaming relies on it
            // being off. A failure here throws instead of leaving it on.
            if (!SetRegistrationForDepth(false))
            {
                throw new InvalidOperationException();
            }

            Thread.Sleep(100);

            var disabledRegistration = DepthFrameAccumulator.Accumulate(this, 4, 1, 2000);

            var mapped = new short[mapper.DepthWidth * mapper.DepthHeight];
            mapper.Registration(disabledRegistration, mapped);

            var offset = DepthImageMatcher.MatchByOffset(mapped, enabledRegistration, mapper.DepthWidth, mapper.DepthHeight, new Point2d(30, 30));
            trace.Information($"Depth-to-color mapping offset from hardware registration: X={offset.X}, Y={offset.Y}");

            // The offset is measured in depth pixels and scaled to color pixels. For example, X=6
            // with depth width 640 and color width 1280 becomes round(6/640*1280)=12.
            return new DepthToColorMapperAdapter(mapper, (int) Math.Round((double) offset.X / mapper.DepthWidth * mapper.ColorWidth),
                                                (int) Math.Round((double) offset.Y / mapper.DepthHeight * mapper.ColorHeight));
        }

        public event EventHandler<FrameReadyArgs> PrimaryFrameReady;
        public event EventHandler<FrameReadyArgs> SecondaryFrameReady;

        /// <summary>
        /// Any previous capture thread is joined first. The webcam starts only when it is in
        /// Initialized, and the built-in color stream starts only when no webcam exists, so only
        /// one color source ever streams.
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

                if (currentMode.SecondaryChannelDescriptor != null && webCam?.Status == VideoSourceStatus.Initialized)
                {
                    webCam.StartStreaming();
                }

                try
                {
                    // A non-Ok status from Start is turned into an exception, so it goes through
                    // the same error path as a thrown failure and the webcam is stopped again.
                    var status = depthStream.Start();
                    if (status != OpenNI.Status.Ok)
                    {
                        throw new Exception($"Cannot start depth streaming. Error code: {status}.");
                    }

                    if (currentMode.SecondaryChannelDescriptor != null && colorStream != null && webCam == null)
                    {
                        colorStream.Start();
                    }
                }

                catch (Exception ex)
                {
                    statusAndError.SetError(ex);
                    trace.Warning(ex, $"Cannot start depth streaming");
                    if (webCam?.Status == VideoSourceStatus.Streaming)
                    {
                        webCam.StopStreaming();
                    }
                    return false;
                }

                thread = new Thread(Loop) { Name = "Astra sensor", IsBackground = true };
                // The event may still be set from a previous stop, so it is reset before the
                // thread starts; otherwise the new loop would exit on its first wait.
                stopEvent.Reset();
                trace.Information($"Starting capture thread.");
                thread.Start();

                statusAndError.SetNonErrorStatus(VideoSourceStatus.Streaming);
                trace.Information($"Started streaming.");
                return true;
            }
        }

        /// <summary>
        /// Moves Streaming back to Initialized and keeps any other status, such as Error raised by
        /// the capture loop. The webcam is stopped even if stopping the device streams threw.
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
                    trace.Information($"Stopped streaming.");
                }
                catch (Exception ex)
                {
                    statusAndError.SetError(ex);
                    trace.Warning(ex, $"Cannot stop depth streaming");
                }

                if (webCam?.Status == VideoSourceStatus.Streaming)
                {
                    webCam.StopStreaming();
                }
            }
        }

        /// <summary>
        /// Signals the loop and waits up to 2000 ms via JoinOrAbort; afterwards it checks IsAborted
        /// and logs when the thread did not end within that time. The thread is forgotten either
        /// way, so calling it again is harmless.
        /// </summary>
        private void StopStreamingThread()
        {
            if (thread != null)
            {
                trace.Information($"Set stop event and join capture thread.");
                stopEvent.Set();
                thread.JoinOrAbort(2000);
                if (thread.IsAborted())
                {
                    trace.Warning($"Capture thread ({thread.ManagedThreadId}) could not end within 2 seconds. It has been aborted.");
                }
                thread = null;
            }
        }
        #endregion

        /// <summary>
        /// Polls both streams every 5 ms until stopEvent is set. Only an accepted depth frame
        /// pushes the deadline forward, so color frames alone cannot keep the source alive. A read
        /// exception or a missed deadline sets the SensorIsNotConnected error, deinitializes the
        /// webcam and ends the loop; StopStreaming does not clear that status.
        /// </summary>
        private void Loop()
        {
            trace.Information($"Started capture thread.");

            try
            {
                var stopwatch = Stopwatch.StartNew();
                var timeout = stopwatch.Elapsed.Add(waitingFrameTimeout);

                // WaitOne(5) both paces the polling and returns true as soon as stop is requested,
                // which ends the loop.
                while (!stopEvent.WaitOne(5))
                {
                    bool frameReceived = false;
                    try
                    {
                        if (depthStream?.IsFrameAvailable() ?? false)
                        {
                            using (var depthFrame = depthStream.ReadFrame())
                            {
                                frameReceived = HandleDepthFrame(depthFrame);
                            }
                        }

                        if (colorStream?.IsFrameAvailable() ?? false)
                        {
                            using (var colorFrame = colorStream.ReadFrame())
                            {
                                HandleColorFrame(colorFrame);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        trace.Warning(ex, $"Exception while waiting for a next frame.");
                        lock (syncObj)
                        {
                            statusAndError.SetError(Resources.SensorIsNotConnected);
                            webCam?.Deinit();
                        }
                        break;
                    }

                    if (frameReceived)
                    {
                        timeout = stopwatch.Elapsed.Add(waitingFrameTimeout);
                    }
                    else if (stopwatch.Elapsed > timeout)
                    {
                        trace.Warning($"Timeout while waiting for a next frame.");
                        lock (syncObj)
                        {
                            statusAndError.SetError(Resources.SensorIsNotConnected);
                            webCam?.Deinit();
                        }
                        break;
                    }
                }
            }
            catch (ThreadAbortException)
            {
                throw;
            }
            catch (Exception ex)
            {
                trace.Warning(ex, $"Exception in capture thread.");
            }

            trace.Information($"Stopped capture thread.");
        }

        /// <summary>
        /// Copies a valid frame into the current depth buffer and raises PrimaryFrameReady with
        /// that shared buffer. Frames whose size does not match the buffer, for example after a
        /// mode change, are dropped and return false, which does not push the loop's deadline
        /// forward.
        /// </summary>
        private unsafe bool HandleDepthFrame(VideoFrameRef depthFrame)
        {
            if (depthFrame?.IsValid == true)
            {
                byte[] cachedDepthBuffer;
                lock (syncBuffers)
                {
                    // Only the reference is read under the lock, so the copy below runs outside
                    // the lock. A buffer swapped by Init takes effect from the next frame.
                    cachedDepthBuffer = depthBuffer;
                }

                if (cachedDepthBuffer != null && depthFrame.DataSize == cachedDepthBuffer.Length)
                {
                    fixed (void* pBufferStart = cachedDepthBuffer)
                    {
                        Buffer.MemoryCopy((void*) depthFrame.Data, pBufferStart, cachedDepthBuffer.Length, depthFrame.DataSize);
                    }

                    // The sensor timestamp is divided by 1000 and truncated; for example, 33366000
                    // becomes 33366.
                    var timestamp = (long) (depthFrame.Timestamp / 1000);
                    var time = new FrameReadyArgs(cachedDepthBuffer,
                                                  new VideoResolution(depthFrame.VideoMode.Resolution.Width, depthFrame.VideoMode.Resolution.Height),
                                                  VideoFormat.Depth,
                                                  timestamp,
                                                  frameNumber: depthFrame.FrameIndex);
                    PrimaryFrameReady?.Invoke(this, time);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Works like HandleDepthFrame, but for the built-in color stream: the frame is tagged as
        /// YUYV and raised as SecondaryFrameReady. The loop ignores its result.
        /// </summary>
        private unsafe bool HandleColorFrame(VideoFrameRef colorFrame)
        {
            if (colorFrame?.IsValid == true)
            {
                byte[] cachedColorBuffer;
                lock (syncBuffers)
                {
                    cachedColorBuffer = colorBuffer;
                }

                if (cachedColorBuffer != null && colorFrame.DataSize == cachedColorBuffer.Length)
                {
                    fixed (void* pBufferStart = cachedColorBuffer)
                    {
                        Buffer.MemoryCopy((void*)colorFrame.Data, pBufferStart, cachedColorBuffer.Length, colorFrame.DataSize);
                    }

                    var timestamp = (long)(colorFrame.Timestamp / 1000);
                    var time = new FrameReadyArgs(cachedColorBuffer,
                                                  new VideoResolution(colorFrame.VideoMode.Resolution.Width, colorFrame.VideoMode.Resolution.Height),
                                                  VideoFormat.Yuyv,
                                                  timestamp,
                                                  frameNumber: colorFrame.FrameIndex);
                    SecondaryFrameReady?.Invoke(this, time);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The setter keeps a webcam only if ChooseWebCamMode finds a mode for it. Replacing it
        /// unsubscribes and disposes the old one, and subscribes the new one so its frames are
        /// forwarded as secondary frames.
        /// </summary>
        private IVideoSource WebCam
        {
            get
            {
                lock (syncObj)
                {
                    return webCam;
                }
            }
            set
            {
                if (ChooseWebCamMode(value) == null)
                {
                    value = null;
                }

                if (value != webCam)
                {
                    if (webCam != null)
                    {
                        webCam.PrimaryFrameReady -= HandleWebCamFrameReady;
                        DisposableHelper.SafeDispose(webCam);
                    }

                    webCam = value;

                    if (webCam != null)
                    {
                        webCam.PrimaryFrameReady += HandleWebCamFrameReady;
                    }
                }
            }
        }

        /// <summary>
        /// Looks for a webcam mode matching the JPEG mode's color channel: 30 fps, not depth, VGA
        /// resolution and JPEG format. A null source gives null.
        /// </summary>
        private static VideoMode ChooseWebCamMode(IVideoSource webCam) => webCam?.SupportedModes.FirstOrDefault(m => m.FramesPerSecond == 
                                                                                                                    vgaWithRgb30fpsModeJpeg.FramesPerSecond &&
                                                                                                                    m.PrimaryChannelDescriptor.IsDepth == 
                                                                                                                    vgaWithRgb30fpsModeJpeg.SecondaryChannelDescriptor.IsDepth &&
                                                                                                                    m.PrimaryChannelDescriptor.Resolution == 
                                                                                                                    vgaWithRgb30fpsModeJpeg.SecondaryChannelDescriptor.Resolution &&
                                                                                                                    m.PrimaryChannelDescriptor.Format == 
                                                                                                                    vgaWithRgb30fpsModeJpeg.SecondaryChannelDescriptor.Format);

        /// <summary>
        /// The webcam's primary frames become this source's secondary frames, and the sender is
        /// replaced by this source.
        /// </summary>
        private void HandleWebCamFrameReady(object sender, FrameReadyArgs e)
        {
            SecondaryFrameReady?.Invoke(this, e);
        }

        /// <summary>
        /// Adapts the coordinate mapper to the approximator's mapper interface and adds a fixed
        /// pixel offset to every result. Map always reports success, even when the result falls
        /// outside the color image.
        /// </summary>
        private class DepthToColorMapperAdapter : IDepthToColorMapper
        {
            private readonly CoordinateMapper mapper;
            private readonly int offsetX;
            private readonly int offsetY;

            public DepthToColorMapperAdapter(CoordinateMapper mapper, int offsetX = 0, int offsetY = 0)
            {
                this.mapper = mapper;
                this.offsetX = offsetX;
                this.offsetY = offsetY;
            }

            public bool Map(int depthX, int depthY, short depthInMm, out int colorX, out int colorY)
            {
                mapper.DepthToColor(depthX, depthY, depthInMm, out colorX, out colorY);
                colorX += offsetX;
                colorY += offsetY;
                return true;
            }
        }
    }
}
