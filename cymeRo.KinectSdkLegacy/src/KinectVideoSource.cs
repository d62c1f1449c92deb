/*
 * Wraps one Kinect v2 sensor as a depth-and-color video source and a skeleton source, turning SDK
 * frame callbacks into mirrored byte-array frame events and cloned skeleton frames. The
 * constructor opens the sensor, and after that Init picks a mode and allocates buffers,
 * StartStreaming opens readers, StopStreaming closes them, Deinit reopens the sensor and clears
 * the mode, and Dispose tears everything down. Init, StartStreaming, StopStreaming, Deinit and
 * Dispose take syncRoot, while the SDK callbacks take only depthSyncObj or colorSyncObj. The shown
 * code takes syncRoot before a buffer lock and not the other way round. One shared status object
 * records Ready, Initialized, Streaming, Unknown or an error, and sensor availability changes
 * rewrite it from the isStreaming and isInitialized flags. Calibration data is built on demand by
 * UpdateCoordinateMapping and tagged with the sensor's unique id, so data from another sensor is
 * refused.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

using zalleLixDepthSensorCalibration;
using cytaRia;
using cytaRia.Imaging;
using zalleLixMath;
using cymeRo.Base;
using cymeRo.Base.Helpers;
using cymeRo.Base.Tracking;
using cymeRo.Base.VideoSource;
using cymeRo.Kinect2.Tracking;
using zalleLixSkeletonModels;
using zalleLixSkeletonModels.Kinect2;
using zensaNix;
using Microsoft.Kinect;

namespace cymeRo.Kinect2
{
    internal class KinectVideoSource : IDepthSensor, ISkeletonSource
    {
        /// <summary>
        /// Static description of the device model. The image path is built from this assembly's
        /// name in the "/Name;component/Properties/Kinect2.png" resource form, so renaming the
        /// assembly changes the path.
        /// </summary>
        public static readonly VideoDeviceModelInfo DeviceModel = new VideoDeviceModelInfo(
            Kinect2.Properties.Resources.ModelName,
            true,
            true,
            @"/" + typeof(KinectVideoSource).Assembly.GetName().Name + @";component/" + @"Properties/Kinect2.png",
            Kinect2.Properties.Resources.ModelComments,
            null);

        /// <summary>
        /// Empty, so AllProperties offers no property to pass to the property methods, which throw
        /// for any input.
        /// </summary>
        private static readonly IProperty[] allProperties = new IProperty[0];

        /// <summary>
        /// Starts with an empty delegate, so the event has an invocation list even when nothing has
        /// subscribed.
        /// </summary>
        public event EventHandler<SkeletonDataReadyArgs> SkeletonDataReady = delegate { };

        /// <summary>
        /// Subscribes to IsAvailableChanged before opening the sensor, so availability events
        /// raised by the open reach kinectSensor_IsAvailableChanged. The new instance therefore
        /// reports Ready or an error before Init is ever called.
        /// </summary>
        public KinectVideoSource(KinectSensor kinectSensor, DispatcherThread dispatcherThread)
        {
            devicePath = Kinect2.Properties.Resources.DefaultDevicePath;

            trace = new TraceWriter(string.Format("{0}", typeof(KinectVideoSource).FullName));
            trace.Information("Object creating");

            statusAndErrorMessagePair = new StatusAndErrorMessagePair<VideoSourceStatus>(
                this, VideoSourceStatus.Error);

            this.kinectSensor = kinectSensor;
            this.dispatcherThread = dispatcherThread;

            // The delegate is kept in a field so that Dispose can unsubscribe the same instance
            // and mark the unsubscription done by setting the field to null.
            isAvailableChangedHandler = kinectSensor_IsAvailableChanged;
            this.kinectSensor.IsAvailableChanged += this.isAvailableChangedHandler;

            ReopenSensor();
            trace.Information("Object created");
        }

        /// <summary>
        /// Closes and then opens the sensor through a synchronous Invoke on the dispatcher thread.
        /// Any exception is caught inside the lambda and carried out in a local, and the status is
        /// set afterwards on the calling thread. Because it closes first, calling it on a sensor
        /// that is already open, as Deinit does, restarts that sensor.
        /// </summary>
        private void ReopenSensor()
        {
            Exception error = null;
            dispatcherThread.Invoke(() =>
            {
                try
                {
                    ThrowlessSensorStop();

                    trace.Information("Opening...");
                    kinectSensor.Open();
                    trace.Information("Opened");
                }
                catch (Exception ex)
                {
                    trace.Warning(ex, "Exception in kinectSensor.Open()");
                    error = ex;
                }
            });

            // There are three outcomes. No exception and an available sensor gives Ready; no
            // exception but an unavailable sensor gives the not-available error; an exception from
            // Open gives an error built from that exception. If IsAvailable is still false here, a
            // later availability event can move the status to Ready.
            if (error == null)
            {
                if (kinectSensor.IsAvailable)
                {
                    statusAndErrorMessagePair.SetNonErrorStatus(VideoSourceStatus.Ready);
                }
                else
                {
                    statusAndErrorMessagePair.SetError(Kinect2.Properties.Resources.KinectIsNotAvailable);
                }
            }
            else
            {
                statusAndErrorMessagePair.SetError(error);
            }
        }

        #region IDisposable implementation

        /// <summary>
        /// Holds syncRoot throughout and takes each buffer lock only around freeing that buffer. A
        /// frame callback already holding a buffer lock therefore finishes before the memory is
        /// released, and later callbacks find the pointer zero and return.
        /// </summary>
        public void Dispose()
        {
            lock (syncRoot)
            {
                trace.Information("Object disposing");

                // This is cleared first so an availability change during disposal does not restore
                // Initialized.
                isInitialized = false;

                // The null check makes a second Dispose skip the unsubscription.
                if (isAvailableChangedHandler != null)
                {
                    kinectSensor.IsAvailableChanged -= isAvailableChangedHandler;
                    isAvailableChangedHandler = null;
                }

                ThrowlessSensorStop();
                // Unknown is set after the sensor is closed. Deinit treats Unknown like Error and
                // does not overwrite it with Ready.
                statusAndErrorMessagePair.SetNonErrorStatus(VideoSourceStatus.Unknown);

                lock (depthSyncObj)
                {
                    if (sensorDepthBuffer != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(sensorDepthBuffer);
                        sensorDepthBuffer = IntPtr.Zero;
                    }
                }

                lock (colorSyncObj)
                {
                    if (sensorColorBuffer != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(sensorColorBuffer);
                        sensorColorBuffer = IntPtr.Zero;
                    }
                }

                trace.Information("Object disposed");
            }
        }

        /// <summary>
        /// Logs instead of throwing, so ReopenSensor and Dispose go on to their next steps even
        /// when Close fails.
        /// </summary>
        private void ThrowlessSensorStop()
        {
            try
            {
                trace.Information("Closing kinectSensor");
                kinectSensor.Close();
                trace.Information("Closed kinectSensor");
            }
            catch (Exception ex)
            {
                trace.Warning(ex, "Exception in kinectSensor.Close");
            }
        }

        #endregion IDisposable implementation

        private readonly TraceWriter trace;
        private readonly KinectSensor kinectSensor;
        private readonly DispatcherThread dispatcherThread;
        /// <summary>
        /// Guards the depth reader, sensorDepthBuffer, depthBuffer and bodyBuffer. The depth
        /// callback and the task that raises its events both hold it.
        /// </summary>
        private readonly object depthSyncObj = new object();
        private readonly object bodySyncObj = new object();
        /// <summary>
        /// Guards the color reader and the color buffers in the same way for the color callback.
        /// </summary>
        private readonly object colorSyncObj = new object();
        /// <summary>
        /// Guards the mode, the lifecycle methods, availability handling and the calibration
        /// fields.
        /// </summary>
        private readonly object syncRoot = new object();

        private readonly StatusAndErrorMessagePair<VideoSourceStatus> statusAndErrorMessagePair;
        /// <summary>
        /// A single reader delivers depth and body frames together, so each skeleton frame is
        /// raised alongside the depth frame it arrived with.
        /// </summary>
        private MultiSourceFrameReader depthAndBodyFrameReader;
        /// <summary>
        /// Unmanaged target for the raw depth copy. Init sizes it at 2 bytes per depth pixel, and
        /// Init and Dispose free it.
        /// </summary>
        private IntPtr sensorDepthBuffer;
        /// <summary>
        /// Holds the mirrored depth output and is the same size as sensorDepthBuffer. Its length is
        /// the byte count every incoming depth frame must match.
        /// </summary>
        private byte[] depthBuffer;
        private ColorFrameReader colorFrameReader;
        /// <summary>
        /// Unmanaged target for the raw YUY2 copy at the sensor's full color size, which is held in
        /// sensorColorBufferSize.
        /// </summary>
        private IntPtr sensorColorBuffer;
        private int sensorColorBufferSize;
        /// <summary>
        /// Mirrored color output at the mode's color resolution. It is null when the mode has no
        /// secondary channel.
        /// </summary>
        private byte[] colorBuffer;
        /// <summary>
        /// True when the mode's color resolution is exactly half the sensor's in both width and
        /// height. Frames are then downsampled into colorBuffer2 before mirroring.
        /// </summary>
        private bool needDownsample;
        private byte[] colorBuffer2;
        private bool isInitialized;
        /// <summary>
        /// Volatile because the SDK callbacks read it without syncRoot, so they drop frames as soon
        /// as StopStreaming clears it.
        /// </summary>
        private volatile bool isStreaming;
        private EventHandler<IsAvailableChangedEventArgs> isAvailableChangedHandler;
        /// <summary>
        /// Null until the first availability event. A bool compared with null is never equal, so
        /// the first event is never skipped as a repeat.
        /// </summary>
        private bool? lastIsAvailable;
        private readonly string devicePath;
        private VideoMode mode;
        private Body[] bodyBuffer;
        private IDepthToCameraSpaceTable depthToCameraSpaceTable;
        /// <summary>
        /// Sensor id the table was built for. The DepthToCameraSpaceTable getter compares it with
        /// the open sensor's id, and depthToColorApproximationDeviceId plays the same role for the
        /// approximation.
        /// </summary>
        private string depthToCameraSpaceTableDeviceId;
        private IDepthToColorApproximation depthToColorApproximation;
        private string depthToColorApproximationDeviceId;

        #region IKinectVideoSource implementation

        public IEnumerable<VideoMode> SupportedModes => KinectModes.All;
        public VideoMode DefaultMode => KinectModes.DepthAndColor540;

        #region IVideoSource implementation

        /// <summary>
        /// Replaces both buffer sets, each under its own lock, so a callback in flight sees either
        /// the old complete set or the new one. Init does not open readers; StartStreaming does
        /// that. It returns true in every case.
        /// </summary>
        public bool Init(VideoMode mode)
        {
            lock (syncRoot)
            {
                trace.Information("Initializing for mode {0}", mode.ToString());
                CurrentMode = mode;

                lock (depthSyncObj)
                {
                    if (sensorDepthBuffer != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(sensorDepthBuffer);
                        sensorDepthBuffer = IntPtr.Zero;
                    }

                    // For a 512x424 depth resolution, 217,088 pixels times 2 bytes gives 434,176
                    // bytes for both the unmanaged and the managed buffer. OnDepthFrameArrived
                    // drops any frame whose byte count differs.
                    int depthFrameDataSize = mode.PrimaryChannelDescriptor.Resolution.TotalPixels * 2;
                    sensorDepthBuffer = Marshal.AllocHGlobal(depthFrameDataSize);
                    depthBuffer = new byte[depthFrameDataSize];
                }

                lock (colorSyncObj)
                {
                    if (sensorColorBuffer != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(sensorColorBuffer);
                        sensorColorBuffer = IntPtr.Zero;
                    }

                    if (mode.SecondaryChannelDescriptor != null)
                    {
                        FrameDescription colorFrameDescription = kinectSensor.ColorFrameSource.FrameDescription;

                        // The unmanaged buffer holds the sensor's full frame, while colorBuffer is
                        // sized for the mode. For example, if the sensor reports 1920x1080 at 2
                        // bytes per pixel and the mode asks for 960x540, the sizes are 4,147,200
                        // and 1,036,800 bytes.
                        sensorColorBufferSize = (int) (colorFrameDescription.LengthInPixels * colorFrameDescription.BytesPerPixel);
                        sensorColorBuffer = Marshal.AllocHGlobal(sensorColorBufferSize);
                        int colorFrameDataSize = (int)(mode.SecondaryChannelDescriptor.Resolution.TotalPixels * colorFrameDescription.BytesPerPixel);
                        colorBuffer = new byte[colorFrameDataSize];

                        // Only an exact half in both dimensions selects downsampling. Any other
                        // mode resolution leaves needDownsample false, and the color callback then
                        // mirrors the sensor-sized frame straight into colorBuffer.
                        if (mode.SecondaryChannelDescriptor.Resolution.Width == colorFrameDescription.Width / 2 &&
                            mode.SecondaryChannelDescriptor.Resolution.Height == colorFrameDescription.Height / 2)
                        {
                            needDownsample = true;
                            colorBuffer2 = new byte[colorFrameDataSize];
                        }
                        else
                        {
                            needDownsample = false;
                        }
                    }
                    else
                    {
                        // Without a color channel the managed color buffers are dropped, and
                        // StartStreaming then opens no color reader.
                        colorBuffer = null;
                        colorBuffer2 = null;
                    }
                }

                statusAndErrorMessagePair.SetNonErrorStatus(VideoSourceStatus.Initialized);
                // isInitialized is set after the status. kinectSensor_IsAvailableChanged reads it
                // to pick Initialized when availability returns.
                isInitialized = true;
                trace.Information("Initialized mode {0}", mode);
                return true;
            }
        }

        /// <summary>
        /// Returns false without changing the status when the sensor is unavailable. An exception
        /// while opening readers sets the error status and returns false. Because mode is read
        /// directly, Init must come first; with mode null, the resulting exception is caught and
        /// becomes the error status.
        /// </summary>
        public bool StartStreaming()
        {
            lock (syncRoot)
            {
                trace.Information("Streaming starting");

                if (!kinectSensor.IsAvailable)
                {
                    trace.Information("Streaming is not started - kinectSensor.IsAvailable == false");
                    return false;
                }

                try
                {
                    if (mode.SecondaryChannelDescriptor != null)
                    {
                        trace.Information("kinectSensor.ColorFrameSource.OpenReader");

                        lock (colorSyncObj)
                        {
                            // Frames arriving before this method ends are dropped, because the
                            // callback checks isStreaming and isStreaming is still false here.
                            colorFrameReader = kinectSensor.ColorFrameSource.OpenReader();
                            colorFrameReader.FrameArrived += OnColorFrameArrived;
                        }
                    }

                    trace.Information("kinectSensor.DepthFrameSource.OpenReader");

                    lock (depthSyncObj)
                    {
                        // The depth and body reader is opened for every mode, after the optional
                        // color reader. If this throws, a color reader already opened stays in its
                        // field until StopStreaming disposes it.
                        depthAndBodyFrameReader =
                            kinectSensor.OpenMultiSourceFrameReader(FrameSourceTypes.Depth | FrameSourceTypes.Body);
                        depthAndBodyFrameReader.MultiSourceFrameArrived += OnDepthFrameArrived;
                    }
                }
                catch (Exception ex)
                {
                    trace.Warning(ex, $"Exception during {nameof(StartStreaming)}");
                    statusAndErrorMessagePair.SetError(ex);
                    return false;
                }

                statusAndErrorMessagePair.SetNonErrorStatus(VideoSourceStatus.Streaming);
                // isStreaming becomes true only after both readers exist and the status says
                // Streaming, and that opens the gate in both frame callbacks.
                isStreaming = true;
                trace.Information("Streaming started");
                return true;
            }
        }

        /// <summary>
        /// Clears isStreaming first so that callbacks already queued return at once. Each reader is
        /// then disposed under its own buffer lock, which waits for a callback in progress to
        /// finish. Both disposals share one try block, and an exception is only logged.
        /// </summary>
        public void StopStreaming()
        {
            lock (syncRoot)
            {
                trace.Information("Streaming stopping");
                isStreaming = false;

                try
                {
                    lock (depthSyncObj)
                    {
                        if (depthAndBodyFrameReader != null)
                        {
                            depthAndBodyFrameReader.Dispose();
                            depthAndBodyFrameReader = null;
                        }
                    }

                    lock (colorSyncObj)
                    {
                        if (colorFrameReader != null)
                        {
                            colorFrameReader.Dispose();
                            colorFrameReader = null;
                        }
                    }
                }
                catch (Exception e)
                {
                    trace.Warning(e, $"Exception during {nameof(StopStreaming)}");
                }

                // Only Streaming goes back to Initialized, so an error status set meanwhile is kept.
                if (Status == VideoSourceStatus.Streaming)
                    statusAndErrorMessagePair.SetNonErrorStatus(VideoSourceStatus.Initialized);
 
                trace.Information("Streaming stopped");
            }
        }

        public void Deinit()
        {
            // Runs before syncRoot is taken here and takes syncRoot itself.
            StopStreaming();

            lock (syncRoot)
            {
                trace.Information("Deiniting");
                // Cleared before the reopen so that an availability event during the reopen
                // reports Ready, not Initialized. The buffers stay allocated and the sensor is
                // left open.
                isInitialized = false;

                ReopenSensor();

                CurrentMode = null;

                // Keeps an Error from ReopenSensor and the Unknown left by Dispose; any other
                // status becomes Ready.
                if (Status != VideoSourceStatus.Error && Status != VideoSourceStatus.Unknown)
                    statusAndErrorMessagePair.SetNonErrorStatus(VideoSourceStatus.Ready);

                trace.Information("Deinited");
            }
        }

        public event EventHandler<FrameReadyArgs> PrimaryFrameReady;
        public event EventHandler<FrameReadyArgs> SecondaryFrameReady;

        public string ModelName => DeviceModel.Name;
        public string ModelImageResourceName => DeviceModel.ImageResourceName;
        public string DevicePath => devicePath;

        public bool RequiresSoloBackgroundEvaluation => false;

        /// <summary>
        /// Both accessors lock syncRoot. The setter is called only from Init and Deinit, which
        /// already hold that lock; Monitor locks are reentrant, so this does not block.
        /// </summary>
        public VideoMode CurrentMode
        {
            get
            {
                lock (syncRoot)
                {
                    return mode;
                }
            }
            private set
            {
                lock (syncRoot)
                {
                    mode = value;
                }
            }
        }

        public VideoSourceStatus Status => statusAndErrorMessagePair.Status;
        public string ErrorMessage => statusAndErrorMessagePair.ErrorMessage;

        /// <summary>
        /// Subscriptions are forwarded to the status object's Changed event; this class raises no
        /// status event of its own.
        /// </summary>
        public event EventHandler StatusChanged
        {
            add { statusAndErrorMessagePair.Changed += value; }
            remove { statusAndErrorMessagePair.Changed -= value; }
        }

        /// <summary>
        /// Throws for every property. AllProperties is empty, so callers have no property to pass.
        /// </summary>
        public bool SetProperty(IProperty property, object value)
        {
            throw new NotSupportedException();
        }

        public object GetProperty(IProperty property)
        {
            throw new NotSupportedException();
        }

        public bool IsPropertyEnabled(IProperty property)
        {
            throw new NotSupportedException();
        }

        public IEnumerable<IProperty> AllProperties => allProperties;

        /// <summary>
        /// Depth channels read the depth source's description and every other channel reads the
        /// color source's. The result is never null despite the nullable return type.
        /// </summary>
        public double? GetHorizontalFieldOfViewInDegrees(ChannelDescriptor channel)
        {
            return channel.IsDepth ?
                kinectSensor.DepthFrameSource.FrameDescription.HorizontalFieldOfView :
                kinectSensor.ColorFrameSource.FrameDescription.HorizontalFieldOfView;
        }

        public double? GetVerticalFieldOfViewInDegrees(ChannelDescriptor channel)
        {
            return channel.IsDepth ?
                kinectSensor.DepthFrameSource.FrameDescription.VerticalFieldOfView :
                kinectSensor.ColorFrameSource.FrameDescription.VerticalFieldOfView;
        }

        public bool HasBuiltInPropertyDialog => false;

        /// <summary>
        /// No dialog exists, matching HasBuiltInPropertyDialog.
        /// </summary>
        public bool ShowBuiltInPropertyDialog(IntPtr hwndOwner, int x, int y)
        {
            return false;
        }

        /// <summary>
        /// Runs on the SDK's callback thread. It does nothing when not streaming or when
        /// PrimaryFrameReady has no subscribers, and then no skeleton event fires either. A failed
        /// acquisition or a size mismatch raises PrimaryFrameReady with null data immediately on
        /// this thread, under depthSyncObj, with no skeleton event. frameNumber is never assigned,
        /// so every frame carries null.
        /// </summary>
        private void OnDepthFrameArrived(object sender, MultiSourceFrameArrivedEventArgs e)
        {
            if (!isStreaming)
                return;

            var handler = PrimaryFrameReady;
            if (handler == null)
                return;

            MultiSourceFrame frame = null;
            var resolution = default(VideoResolution);
            VideoFormat format = VideoFormat.Unknown;
            long timeMilliseconds = 0;
            long? frameNumber = null;
            K2SkeletonFrame skeletonFrame = null;
            byte[] frameData = null;

            lock (depthSyncObj)
            {
                // The buffers are null or zero before Init and after Dispose, and frames arriving
                // then are dropped without any event.
                if (depthBuffer == null || sensorDepthBuffer == IntPtr.Zero)
                    return;

                frame = e.FrameReference.AcquireFrame();
                if (frame == null)
                {
                    trace.Information("Bad multi-source frame");
                    RaiseFrameReadyEvent(handler, null, resolution, format, 0, null);
                    return;
                }

                // Body data is read from the same multi-source frame as the depth data. A null
                // skeleton frame is passed on as null.
                skeletonFrame = GetBodyData(frame.BodyFrameReference);

                // The timestamp is the depth RelativeTime rounded to whole milliseconds; for
                // example, 33.4 ms becomes 33.
                timeMilliseconds = (long)Math.Round(frame.DepthFrameReference.RelativeTime.TotalMilliseconds);
                using (DepthFrame depthFrame = frame.DepthFrameReference.AcquireFrame())
                {
                    if (depthFrame == null)
                    {
                        RaiseFrameReadyEvent(handler, null, resolution, format, timeMilliseconds, frameNumber);
                        return;
                    }

                    // With 512x424 at 2 bytes per pixel, this product is 434,176 and must equal
                    // the size Init allocated. A frame of any other size is reported with null
                    // data.
                    if (depthFrame.FrameDescription.LengthInPixels *
                               depthFrame.FrameDescription.BytesPerPixel != depthBuffer.Length)
                    {
                        RaiseFrameReadyEvent(handler, null, resolution, format, timeMilliseconds, frameNumber);
                        return;
                    }

                    resolution.Width = depthFrame.FrameDescription.Width;
                    resolution.Height = depthFrame.FrameDescription.Height;
                    format = VideoFormat.Depth;
                    // The raw copy goes into unmanaged memory. FlipHorizontalRgbOrBgr then writes
                    // the mirrored image into depthBuffer, treating each 2-byte depth value as one
                    // pixel.
                    depthFrame.CopyFrameDataToIntPtr(sensorDepthBuffer, (uint) depthBuffer.Length);

                    unsafe
                    {
                        ImageTransformations.FlipHorizontalRgbOrBgr(
                            sensorDepthBuffer,
                            depthBuffer,
                            resolution.Width, // Do not separate this argument out
                            resolution.Height, // Do not separate this argument out
                            bytesPerPixel: 2);
                    }

                    // The clone gives the raising task its own array, because depthBuffer is
                    // reused by the next frame.
                    frameData = (byte[])depthBuffer.Clone();
                }
            }

            // Raising runs off the SDK callback thread. The frame is mirrored under the lock into
            // its own array, so the next frame cannot overwrite it while subscribers read it.
            Task.Run(() =>
            {
                // Holding depthSyncObj while raising makes subscriber code run one at a time with
                // depth frame processing and with Init, StopStreaming and Dispose, which take the
                // same lock. A slow subscriber therefore holds up the next depth frame.
                lock (depthSyncObj)
                {
                    // Each frame gets its own array. Subscribers must copy its contents
                    // during the call if they want to keep them.
                    RaiseFrameReadyEvent(handler, frameData, resolution, format, timeMilliseconds, frameNumber);
                    // The skeleton event is raised after the depth frame, inside the same lock.
                    RaiseSkeletonDataReadyEvent(skeletonFrame);
                }
            });
        }

        /// <summary>
        /// Returns null when the reference or the acquired frame is null. A frame with a BodyCount
        /// of zero yields a skeleton frame built from the floor plane alone. It is called under
        /// depthSyncObj, which guards bodyBuffer.
        /// </summary>
        private K2SkeletonFrame GetBodyData(BodyFrameReference bodyFrameReference)
        {
            if (bodyFrameReference == null)
                return null;

            using (var bodyFrame = bodyFrameReference.AcquireFrame())
            {
                if (bodyFrame != null)
                {
                    if (bodyFrame.BodyCount == 0)
                        return K2TrackingProvider.CreateSkeletonFrame(bodyFrame.FloorClipPlane);

                    // The array is reallocated only when BodyCount changes; otherwise its entries
                    // are set to null. Nulling them makes GetAndRefreshBodyData fill in fresh Body
                    // objects rather than refresh the ones handed to the previous skeleton frame.
                    if (bodyBuffer == null || bodyBuffer.Length != bodyFrame.BodyCount)
                    {
                        bodyBuffer = new Body[bodyFrame.BodyCount];
                    }
                    else
                    {
                        for (int i = 0; i < bodyBuffer.Length; i++)
                            bodyBuffer[i] = null;
                    }

                    bodyFrame.GetAndRefreshBodyData(bodyBuffer);
                    return K2TrackingProvider.CreateSkeletonFrame(bodyBuffer, bodyFrame.FloorClipPlane, kinectSensor);
                }
            }

            return null;
        }

        /// <summary>
        /// Gates frames the same way as the depth handler. The timestamp is read from the event's
        /// reference before acquisition. Three failures raise SecondaryFrameReady with null data on
        /// this thread: a null frame, a raw format other than YUY2, or a raw size other than
        /// sensorColorBufferSize.
        /// </summary>
        private void OnColorFrameArrived(object sender, ColorFrameArrivedEventArgs e)
        {
            if (!isStreaming)
                return;

            var handler = SecondaryFrameReady;
            if (handler == null)
                return;

            lock (colorSyncObj)
            {
                if (colorBuffer == null || sensorColorBuffer == IntPtr.Zero)
                    return;

                var resolution = default(VideoResolution);
                VideoFormat format = VideoFormat.Unknown;
                long timeMilliseconds = (long)Math.Round(e.FrameReference.RelativeTime.TotalMilliseconds);
                long? frameNumber = null;
                
                using (ColorFrame colorFrame = e.FrameReference.AcquireFrame())
                {
                    if (colorFrame == null)
                    {
                        RaiseFrameReadyEvent(handler, null, resolution, format, timeMilliseconds, frameNumber);
                        return;
                    }

                    // Only YUY2 raw data is accepted, because the copy below is raw and the
                    // downsample, the flip and the Yuyv format all work on YUY2 bytes.
                    if (colorFrame.RawColorImageFormat != ColorImageFormat.Yuy2)
                    {
                        trace.Information($"Bad color frame format: expected {ColorImageFormat.Yuy2}, but was {colorFrame.RawColorImageFormat}");
                        RaiseFrameReadyEvent(handler, null, resolution, format, timeMilliseconds, frameNumber);
                        return;
                    }

                    if (colorFrame.FrameDescription.LengthInPixels * colorFrame.FrameDescription.BytesPerPixel != sensorColorBufferSize)
                    {
                        RaiseFrameReadyEvent(handler, null, resolution, format, timeMilliseconds, frameNumber);
                        return;
                    }

                    resolution.Width = colorFrame.FrameDescription.Width;
                    resolution.Height = colorFrame.FrameDescription.Height;
                    format = VideoFormat.Yuyv;
                    colorFrame.CopyRawFrameDataToIntPtr(sensorColorBuffer, (uint)sensorColorBufferSize);
                }
                
                // Downsampling reads the full frame dimensions. Width and height are then halved
                // so the flip and the raised event use the smaller image; for example, 1920x1080
                // becomes 960x540.
                if (needDownsample)
                {
                    unsafe
                    {
                        ImageConverters.DownsampleYuyv(
                            sensorColorBuffer,
                            resolution.Width, // do not separate this argument out
                            resolution.Height, // do not separate this argument out
                            colorBuffer2);

                        resolution.Width /= 2;
                        resolution.Height /= 2;

                        ImageTransformations.FlipHorizontalYuyv(
                            colorBuffer2,
                            colorBuffer,
                            resolution.Width, // do not put it into parameter list directly
                            resolution.Height); // do not put it into parameter list directly
                    }
                }
                else
                {
                    // Without downsampling, the full-size frame is mirrored straight into
                    // colorBuffer using the sensor's own dimensions.
                    unsafe
                    {
                        ImageTransformations.FlipHorizontalYuyv(
                            sensorColorBuffer,
                            colorBuffer,
                            resolution.Width,
                            resolution.Height);
                    }
                }

                // Gives the task its own copy, because colorBuffer is overwritten by the next
                // frame.
                byte[] frameData = (byte[])colorBuffer.Clone();

                // As with depth, raising leaves the SDK thread with a copy made while
                // colorSyncObj is held, so later frames do not change it.
                Task.Run(() =>
                {
                    // As on the depth side, subscribers run under colorSyncObj, so they are
                    // serialized with color frame processing, Init, StopStreaming and Dispose.
                    lock (colorSyncObj)
                    {
                        RaiseFrameReadyEvent(handler, frameData, resolution, format, timeMilliseconds, frameNumber);
                    }
                });
            }
        }

        /// <summary>
        /// Does nothing for a null handler. Null data marks a dropped frame; on the shown failure
        /// paths it carries the default resolution and the Unknown format.
        /// </summary>
        private void RaiseFrameReadyEvent(
            EventHandler<FrameReadyArgs> handler,
            byte[] dataOrNull,
            VideoResolution resolution,
            VideoFormat format,
            long timeMilliseconds,
            long? frameNumber)
        {
            if (handler != null)
            {
                var args = new FrameReadyArgs(dataOrNull, resolution, format, timeMilliseconds, frameNumber);
                handler(this, args);
            }
        }

        /// <summary>
        /// Hands subscribers a clone of the skeleton frame, so they may keep it. A null frame
        /// produces args carrying null.
        /// </summary>
        private void RaiseSkeletonDataReadyEvent(K2SkeletonFrame skeletonFrame)
        {
            var handler = SkeletonDataReady;
            if (handler != null)
            {
                var args = new SkeletonDataReadyArgs(skeletonFrame?.Clone());
                handler(this, args);
            }
        }

        #endregion IVideoSource implementation

        /// <summary>
        /// Sets the not-available error only when the sensor is open yet unavailable; otherwise the
        /// status is left as it is.
        /// </summary>
        internal void CheckIsAvailableWhenPresent()
        {
            lock (syncRoot)
            {
                if (kinectSensor.IsOpen && !kinectSensor.IsAvailable)
                {
                    statusAndErrorMessagePair.SetError(Kinect2.Properties.Resources.ErrorNotAvailableWhenPresent);
                }
            }
        }

        /// <summary>
        /// Ignored while the sensor is closed and for repeats of the last value. When availability
        /// returns, the status is restored by priority: Streaming, then Initialized, then Ready.
        /// When it is lost, the error is set. The handler runs under syncRoot, so it cannot
        /// interleave with the lifecycle methods.
        /// </summary>
        private void kinectSensor_IsAvailableChanged(object src, IsAvailableChangedEventArgs e)
        {
            lock (syncRoot)
            {
                if (!kinectSensor.IsOpen)
                    return;

                if (e.IsAvailable == lastIsAvailable)
                    return;

                trace.Information($"IsAvailable changed: new value = {e.IsAvailable}, old value = {lastIsAvailable}");

                lastIsAvailable = e.IsAvailable;
                if (e.IsAvailable)
                {
                    if (isStreaming)
                        statusAndErrorMessagePair.SetNonErrorStatus(VideoSourceStatus.Streaming);
                    else if (isInitialized)
                        statusAndErrorMessagePair.SetNonErrorStatus(VideoSourceStatus.Initialized);
                    else
                        statusAndErrorMessagePair.SetNonErrorStatus(VideoSourceStatus.Ready);
                }
                else
                {
                    statusAndErrorMessagePair.SetError(Kinect2.Properties.Resources.KinectIsNotAvailable);
                }
            }
        }

        #endregion IKinectVideoSource implementation

        #region IKinect2Calibration implementation

        /// <summary>
        /// Throws until UpdateCoordinateMapping has recorded a device id, and whenever the open
        /// sensor's id differs from it. With the sensor closed, the stored table is returned
        /// without the id check, and it may be null when the SDK table had the wrong length.
        /// DepthToColorApproximation applies the same rule to its own id.
        /// </summary>
        public IDepthToCameraSpaceTable DepthToCameraSpaceTable
        {
            get
            {
                lock (syncRoot)
                {
                    if (string.IsNullOrEmpty(depthToCameraSpaceTableDeviceId) ||
                        (kinectSensor != null && kinectSensor.IsOpen &&
                         depthToCameraSpaceTableDeviceId != kinectSensor.UniqueKinectId))
                    {
                        throw new ApplicationException($@"{nameof(UpdateCoordinateMapping)}() method should be called before");
                    }
                    return depthToCameraSpaceTable;
                }
            }
        }

        public IDepthToColorApproximation DepthToColorApproximation
        {
            get
            {
                lock (syncRoot)
                {
                    if (string.IsNullOrEmpty(depthToColorApproximationDeviceId) ||
                        (kinectSensor != null && kinectSensor.IsOpen &&
                         depthToColorApproximationDeviceId != kinectSensor.UniqueKinectId))
                    {
                        throw new ApplicationException($@"{nameof(UpdateCoordinateMapping)}() method should be called before");
                    }
                    return depthToColorApproximation;
                }
            }
        }

        /// <summary>
        /// Both builds run under syncRoot, with the color approximation first. The camera-space
        /// table reads CurrentMode, so Init must have run.
        /// </summary>
        public void UpdateCoordinateMapping()
        {
            lock (syncRoot)
            {
                UpdateDepthToColorApproximationIfNeeded();
                UpdateDepthToCameraSpaceTableIfNeeded();
            }
        }

        /// <summary>
        /// Uses the DepthAndColor540 resolutions whatever the current mode is, and passes fixed
        /// arguments to Approximate. The resulting approximation and the sensor id are logged.
        /// </summary>
        private void UpdateDepthToColorApproximationIfNeeded()
        {
            int depthW = KinectModes.DepthAndColor540.PrimaryChannelDescriptor.Resolution.Width;
            int depthH = KinectModes.DepthAndColor540.PrimaryChannelDescriptor.Resolution.Height;
            int colorW = KinectModes.DepthAndColor540.SecondaryChannelDescriptor.Resolution.Width;
            int colorH = KinectModes.DepthAndColor540.SecondaryChannelDescriptor.Resolution.Height;

            var depthToColorApproximator = new
                DepthToColorApproximator(
                    new SensorCameraInfo(depthW, depthH),
                    new SensorCameraInfo(colorW, colorH),
                    new DepthToColorMapper(kinectSensor, depthW, colorW));
            depthToColorApproximation = depthToColorApproximator.Approximate(1800, 500, 1800, 20, 5, 5);
            depthToColorApproximationDeviceId = kinectSensor.UniqueKinectId;
            trace.Information($"Kinect ID = {kinectSensor.UniqueKinectId}");
            trace.Information($"Depth-to-color approximation:\n{depthToColorApproximation.FormatAsString()}");
        }

        /// <summary>
        /// A missing or wrong-length SDK table stores null but still records the device id, so the
        /// getter then returns null instead of throwing.
        /// </summary>
        private void UpdateDepthToCameraSpaceTableIfNeeded()
        {
            var resolution = CurrentMode.PrimaryChannelDescriptor.Resolution;
            var table = kinectSensor.CoordinateMapper.GetDepthFrameToCameraSpaceTable();
            
            if (table == null || table.Length != resolution.TotalPixels)
            { 
                depthToCameraSpaceTable = null;
                depthToCameraSpaceTableDeviceId = kinectSensor.UniqueKinectId;
                return;
            }

            // Each row is reversed and X is negated to match the mirrored depth frames. With a
            // width of 512, table[0] lands at data[511] and table[511] at data[0], each as (-X,
            // Y).
            Vector2d[] data = new Vector2d[table.Length];
            for (int y = 0; y < resolution.Height; y++)
            {
                int begin = y * resolution.Width;
                int end = begin + resolution.Width - 1;
                for (int x = 0; x < resolution.Width; x++)
                {
                    var point = table[begin++];
                    data[end--] = new Vector2d(-point.X, point.Y);
                }
            }
            
            depthToCameraSpaceTable = new DepthToCameraSpaceTable(resolution.Width, resolution.Height, data);
            depthToCameraSpaceTableDeviceId = kinectSensor.UniqueKinectId;
        }

        #endregion IKinect2Calibration implementation

        #region ISkeletonSource implementation

        public SkeletonModel Model => SkeletonModel.Kinect2;
        public IEnumerable<ActorHeightData> GetActorHeights(K2SkeletonFrame skeletonFrame)
        {
            return K2TrackingCalc.GetActorHeights(skeletonFrame);
        }
        public IEnumerable<ActorTPoseData> GetActorTPoseData(K2SkeletonFrame skeletonFrame)
        {
            return K2TrackingCalc.GetActorsTPoseData(skeletonFrame);
        }

        #endregion ISkeletonSource implementation

        /// <summary>
        /// Maps a pixel in the mirrored depth image to a pixel in the mirrored color image at
        /// colorWidth, using the SDK coordinate mapper.
        /// </summary>
        private sealed class DepthToColorMapper : IDepthToColorMapper
        {
            public DepthToColorMapper(KinectSensor kinectSensor, int depthWidth, int colorWidth)
            {
                this.kinectSensor = kinectSensor;
                this.depthWidth = depthWidth;
                this.colorWidth = colorWidth;
                // Scales full-HD color coordinates to colorWidth; for example, if HD1080's width
                // is 1920 and colorWidth is 960, the scale is 0.5.
                colorScale = (double)colorWidth / VideoResolution.HD1080.Width;
            }

            public bool Map(int depthX, int depthY, short depthInMm, out int colorX, out int colorY)
            {
                // Undoes the depth mirroring before calling the SDK; with a depthWidth of 512,
                // depthX 0 becomes 511.
                depthX = depthWidth - 1 - depthX;
                var csp =
                    kinectSensor.CoordinateMapper.MapDepthPointToColorSpace(
                        new DepthSpacePoint
                        {
                            X = depthX,
                            Y = depthY
                        }, (ushort) depthInMm);

                // Scales the SDK's full-size color point and mirrors X again. With a colorWidth of
                // 960, a scale of 0.5 and csp.X of 100, colorX is 959 - 50 = 909. Map returns true
                // for every input.
                colorX = (int) Math.Round(colorWidth - 1 - colorScale * csp.X);
                colorY = (int)Math.Round(colorScale * csp.Y);
                return true;
            }
            private readonly KinectSensor kinectSensor;
            private readonly int depthWidth;
            private readonly int colorWidth;
            private readonly double colorScale;
        }
    }
}
