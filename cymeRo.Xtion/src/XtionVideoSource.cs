/*
 * Wraps one OpenNI depth camera as a depth sensor with an optional RGB channel; the camera is
 * picked by matching its device string against the enumerated production nodes. The constructor
 * creates the context. Init validates a mode, configures the generators and allocates frame
 * buffers. StartStreaming runs a background capture thread that waits for each depth update and
 * raises PrimaryFrameReady and SecondaryFrameReady from reused buffers. Lifecycle calls serialize
 * on one lock and move the shared status through Ready, Initialized and Streaming, while context
 * errors or capture failures switch it to Error, which the next Init recovers from by rebuilding
 * the context. For devices with an image node, a depth-to-color approximation is computed from a
 * mapper fetched over USB, optionally shifted by an offset measured against the device's own
 * hardware registration.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading;
using zalleLixDepthSensorCalibration;
using cytaRia;
using zalleLixMath;
using cymeRo.Base;
using cymeRo.Base.Helpers;
using cymeRo.Base.VideoSource;
using cymeRo.Base.VideoSource.Helpers;
using cymeRo.Xtion.Properties;
using OpenNI;
using Psdrv3GateManaged;
using Psdrv3GateManaged.Protocol;

namespace cymeRo.Xtion
{
    /// <summary>
    /// A video source based on ASUS Xtion depth camera, using the OpenNI API.
    /// </summary>
    internal class XtionVideoSource : IDepthSensor
    {
        #region Init & Deinit

        /// <summary>
        /// Manual-reset event that asks the capture loop to end. StopStreamingThread sets it,
        /// StartStreaming resets it before launching a new thread, and Loop polls it once per frame
        /// without waiting.
        /// </summary>
        private readonly ManualResetEvent stopEvent = new ManualResetEvent(false);

        /// <summary>
        /// Serializes the lifecycle calls and the field-of-view reads. The capture loop never takes
        /// this lock, so frames keep flowing while it is held.
        /// </summary>
        private readonly object sync = new object();

        /// <param name="deviceString">Full device name with PID &amp; VID &amp; serial (part of USB PnP Device Path).</param>
        public XtionVideoSource(string deviceString)
        {
            this.deviceString = deviceString;
            // Starts in Error, so the source reports a failure until
            // CreateContextWithErrorHandling succeeds and moves it to Ready.
            this.statusAndError = new StatusAndErrorMessagePair<VideoSourceStatus>(this, VideoSourceStatus.Error);
            this.trace = new TraceWriter(string.Format("{0} [Device={1}]", typeof(XtionVideoSource).FullName, deviceString));

            // Exceptions from context creation are caught and turned into Error status, so
            // construction succeeds even when the device is absent. Callers learn of the failure
            // through Status and ErrorMessage.
            CreateContextWithErrorHandling();
        }

        public IEnumerable<VideoMode> SupportedModes
        {
            get
            {
                // Image support is detected while the context is created, so this list can change
                // only when the context is rebuilt. Devices without an image node get only the
                // depth-only modes.
                return IsImageSupported ? XtionModes.All : XtionModes.AllWithoutRgb;
            }
        }

        public VideoMode DefaultMode
        {
            get
            {
                // Both choices are VGA at 30 fps, and each one is always a member of
                // SupportedModes.
                return IsImageSupported ? XtionModes.Vga30WithRgb : XtionModes.Vga30WithoutRgb;
            }
        }

        public bool Init(VideoMode mode)
        {
            this.trace.Information("Start initialization for mode {0}.", mode);

            lock (this.sync)
            {
                //Recover from previous error state, if any.
                if (Status == VideoSourceStatus.Error)
                {
                    this.trace.Information("Recovering from previous error.");

                    // Stopping the thread first keeps it from touching generators that
                    // DisposeContext is about to release. Leaving the context null makes the next
                    // block rebuild it.
                    StopStreamingThread();
                    DisposeContext();
                }

                //If the context has been disposed without recovery, recover now.
                if (context == null)
                {
                    // A fresh context repeats the device lookup and image detection, which is why
                    // SupportedModes is checked only afterwards.
                    CreateContextWithErrorHandling();

                    //If the context could not be recreated, do not proceed with the init.
                    if (Status == VideoSourceStatus.Error)
                        return false;
                }

                //Can we support the requested mode?
                if (!SupportedModes.Contains(mode))
                {
                    // A rejected mode leaves the current mode, buffers and status untouched. For
                    // example, a mode with RGB is refused on a device without an image node.
                    this.trace.Warning("Could not initialize: mode is not supported.");

                    return false;
                }

                //Store the new mode.
                CurrentMode = mode;

                //Set depth map mode.
                try
                {
                    // CurrentMode is stored before the generators are configured. A failure here
                    // therefore leaves CurrentMode pointing at the rejected mode while the status
                    // becomes Error, and the next Init starts with recovery.
                    depth.MapOutputMode = XtionModes.GetPrimaryOutputMode(mode);
                }
                catch (StatusException ex)
                {
                    this.statusAndError.SetError(ex);
                    this.trace.Warning(ex, "Could not initialize: exception while setting DEPTH map output mode.");

                    return false;
                }

                //Create the depth frame buffer.
                depthBuffer = new byte[depth.BytesPerPixel * mode.PrimaryChannelDescriptor.Resolution.TotalPixels];

                //If we have a secondary channel, initialize that too.
                if (mode.SecondaryChannelDescriptor != null)
                {
                    //Set image map mode.
                    try
                    {
                        // This is reached only for modes with a secondary channel, which are
                        // supported only when an image node exists. After the format is set to
                        // RGB24, the buffer below holds 3 bytes per pixel, so VGA's 307,200 pixels
                        // need 921,600 bytes.
                        image.MapOutputMode = XtionModes.GetSecondaryOutputMode(mode);
                        image.PixelFormat = PixelFormat.Rgb24;
                    }
                    catch (StatusException ex)
                    {
                        this.statusAndError.SetError(ex.Message);
                        this.trace.Warning(ex, "Could not initialize: exception while setting IMAGE map output mode.");

                        return false;
                    }

                    //Create the color frame buffer.
                    imageBuffer = new byte[image.BytesPerPixel * mode.SecondaryChannelDescriptor.Resolution.TotalPixels];
                }
                else
                {
                    // A null image buffer makes StartStreaming run the capture loop without the
                    // image generator, so SecondaryFrameReady is never raised.
                    imageBuffer = null;
                }

                //Set current property values.
                foreach (IProperty property in AllProperties)
                {
                    object storedPropertyValue;
                    // Stored values come from earlier SetProperty calls, and re-applying them
                    // restores settings on a rebuilt or reconfigured generator. SetPropertyImpl is
                    // called directly and skips the enabled check, so anti-flicker is re-applied
                    // on image-capable devices even in a depth-only mode.
                    if (this.propValues.TryGetValue(property, out storedPropertyValue))
                        SetPropertyImpl(property, storedPropertyValue);
                }

                // Only a fully successful Init reaches Initialized. Each early return above either
                // keeps the previous status or sets Error.
                this.statusAndError.SetNonErrorStatus(VideoSourceStatus.Initialized);

                this.trace.Information("Initialization was successful.");

                return true;
            }
        }

        public void Dispose()
        {
            lock (this.sync)
            {
                // Capture stops before the context is released, so the loop cannot use freed
                // generators.
                StopStreamingThread();
                DisposeContext();

                depthBuffer = null;
                imageBuffer = null;

                // Dispose is final: StartStreaming resets this event, so it cannot be used once
                // the event is released here.
                this.stopEvent.Dispose();

                this.statusAndError.SetNonErrorStatus(VideoSourceStatus.Unknown);
            }
        }

        #endregion Init & Deinit

        #region Streaming

        public bool StartStreaming()
        {
            lock (this.sync)
            {
                //Stop the thread, if it's already started.
                StopStreamingThread();

                //Restart the thread.
                this.thread = new Thread(() => Loop(IsImageSupported && imageBuffer != null))
                              {
                                  Name = "Xtion sensor",
                                  IsBackground = true
                              };
                // Reset must come before Start, because the event is still set from the last stop
                // and would make the new loop exit on its first check.
                this.stopEvent.Reset();

                this.trace.Information("Starting capture thread.");

                // The lambda's argument is evaluated on the new thread, once per run. Images are
                // captured only when the device has an image node and Init allocated an image
                // buffer.
                this.thread.Start();

                // Streaming is reported right after Start, before the loop has started its
                // generators. A failure there later sets Error from the capture thread.
                this.statusAndError.SetNonErrorStatus(VideoSourceStatus.Streaming);

                this.trace.Information("Started streaming.");

                return true;
            }
        }

        public void StopStreaming()
        {
            lock (this.sync)
            {
                // Can block for up to two seconds while the capture thread finishes its current
                // wait.
                StopStreamingThread();

                // Only Streaming drops back to Initialized, so an Error status set by the context error
                // handler survives a stop.
                if (this.statusAndError.Status == VideoSourceStatus.Streaming)
                    this.statusAndError.SetNonErrorStatus(VideoSourceStatus.Initialized);
            }

            this.trace.Information("Stopped streaming.");
        }

        public void Deinit()
        {
            lock (this.sync)
            {
                // StopStreaming takes the same lock again. The monitor is re-entrant for its
                // owning thread, so this nests rather than deadlocks.
                StopStreaming();

                // Ready keeps the context open for another Init. Error and Unknown, the latter set
                // by Dispose, are kept so that a failure or disposal stays visible.
                if (Status != VideoSourceStatus.Error && Status != VideoSourceStatus.Unknown)
                    this.statusAndError.SetNonErrorStatus(VideoSourceStatus.Ready);
            }

            this.trace.Information("Deinitialized.");
        }

        public event EventHandler<FrameReadyArgs> PrimaryFrameReady;
        public event EventHandler<FrameReadyArgs> SecondaryFrameReady;

        public string ModelName
        {
            get { return DeviceModel.Name; }
        }

        public string ModelImageResourceName
        {
            get { return DeviceModel.ImageResourceName; }
        }

        private VideoDeviceModelInfo DeviceModel
        {
            get
            {
                // Without an image node the first DeviceModels entry is used. With one, device
                // paths containing pid_0601 in any letter case get the third entry and all others
                // get the second.
                return IsImageSupported ? (DevicePath.ToLowerInvariant().Contains("pid_0601") ? DeviceModels.PrimeSenseCarmine : DeviceModels.AsusXtionLive) : DeviceModels.AsusXtion;
            }
        }

        public string DevicePath
        {
            get { return this.deviceString; }
        }

        public VideoMode CurrentMode
        {
            get { return this.currentMode; }
            private set { this.currentMode = value; }
        }

        public VideoSourceStatus Status
        {
            get { return this.statusAndError.Status; }
        }

        public string ErrorMessage
        {
            get { return this.statusAndError.ErrorMessage; }
        }

        public event EventHandler StatusChanged
        {
            // Handlers are stored on the status pair itself. Status changes come from caller
            // threads, the capture thread and the context error handler.
            add    { this.statusAndError.Changed += value; }
            remove { this.statusAndError.Changed -= value; }
        }

        #endregion Streaming

        #region Properties

        /// <param name="value">Must be compatible with the type expected by the property.</param>
        /// <returns>False if the property is not supported or invalid.</returns>
        public bool SetProperty(IProperty property, object value)
        {
            this.trace.Information("SetProperty: {0} to {1}", property.Name, value);

            //Prevent setting properties that are not defined by this source or are disabled.
            if (!AllProperties.Contains(property))
            {
                this.trace.Information("Cannot set the property because it is unknown: {0}", property.Name);
                return false;
            }
            // Unknown properties are rejected first, then any property that IsPropertyEnabled
            // rules out for the current device and mode.
            if (!IsPropertyEnabled(property))
            {
                this.trace.Information("Cannot set the property because it is disabled: {0}", property.Name);
                return false;
            }

            // False means the device kept a different value than the one requested;
            // SetPropertyImpl stores the read-back value either way.
            bool success = SetPropertyImpl(property, value);
            if (!success)
                this.trace.Information("Could not set the property: {0}", property.Name);

            return success;
        }

        private bool SetPropertyImpl(IProperty property, object value)
        {
            //AntiFlicker.
            if (property == cymeRo.Xtion.XtionProperties.AntiFlickerProperty && IsImageSupported)
            {
                // The value must be a boxed PowerLineFrequency, as are all of the property's
                // declared values.
                var powerLineFrequency = (PowerLineFrequency)value;

                image.AntiFlickerCapability.PowerLineFrequency = powerLineFrequency;
                // The value is read back from the device, and that reading is what gets stored.
                // For example, if 50 Hz is requested but the device stays at Off, Off is stored
                // and the method returns false.
                var currentPowerLineFrequency = image.AntiFlickerCapability.PowerLineFrequency;

                this.propValues[cymeRo.Xtion.XtionProperties.AntiFlickerProperty] = currentPowerLineFrequency;
                return currentPowerLineFrequency == powerLineFrequency;
            }

            return false;
        }

        public object GetProperty(IProperty property)
        {
            object storedPropertyValue;
            // Unset properties fall back to their default, which is Off for anti-flicker and
            // matches the state CreateContext puts the image generator in. Stored values survive
            // context rebuilds, because propValues is never cleared.
            if (this.propValues.TryGetValue(property, out storedPropertyValue))
                return storedPropertyValue;

            return property.DefaultValue;
        }

        public bool IsPropertyEnabled(IProperty property)
        {
            // Anti-flicker is enabled only on image-capable devices whose current mode has an RGB
            // channel. Before any Init, or in a depth-only mode, SetProperty fails even though the
            // property is listed.
            return IsImageSupported && property == cymeRo.Xtion.XtionProperties.AntiFlickerProperty && CurrentMode != null && CurrentMode.SecondaryChannelDescriptor != null;
        }

        /// <summary>
        /// The properties that this video source supports.
        /// </summary>
        public IEnumerable<IProperty> AllProperties { get { return IsImageSupported ? XtionLiveProperties : XtionProperties; } }

        public double? GetHorizontalFieldOfViewInDegrees(ChannelDescriptor channel)
        {
            // Converts the depth generator's angle from radians to degrees; for example, 1.0 rad
            // becomes about 57.3 degrees. Non-depth channels get null. The lock keeps Init or
            // Dispose from replacing or clearing the context during the read.
            lock (this.sync)
                return !channel.IsDepth ? null : new double?(this.depth.FieldOfView.HorizontalAngle * 180 / System.Math.PI);
        }

        public double? GetVerticalFieldOfViewInDegrees(ChannelDescriptor channel)
        {
            lock (this.sync)
                return !channel.IsDepth ? null : new double?(this.depth.FieldOfView.VerticalAngle * 180 / System.Math.PI);
        }

        /// <summary>
        /// Gets a value indicating whether this device has a built-in property UI.
        /// False, always.
        /// </summary>
        public bool HasBuiltInPropertyDialog { get { return false; } }

        /// <summary>
        /// Empty method, always returns false.
        /// </summary>
        /// <param name="hwndOwner">Handle of the window for which the property dialog should be modal.</param>
        /// <param name="x">Horizontal position of the dialog box in position units.</param>
        /// <param name="y">Vertical position of the dialog box in position units.</param>
        /// <returns>Always false.</returns>
        public bool ShowBuiltInPropertyDialog(IntPtr hwndOwner, int x, int y)
        {
            return false;
        }

        #endregion Properties

        #region Availability For Solo Background Evaluation
        
        /// <summary>
        /// A depth-only device exposes no properties, and an image-capable one exposes only
        /// anti-flicker. AllProperties chooses between these two lists.
        /// </summary>
        private static readonly IProperty[] XtionProperties = { };
        private static readonly IProperty[] XtionLiveProperties = { cymeRo.Xtion.XtionProperties.AntiFlickerProperty };

        /// <summary>
        /// This property returns true to allow working in Solo Background Evaluation mode.
        /// </summary>
        public bool RequiresSoloBackgroundEvaluation { get { return true; } }

        #endregion Availability For Solo Background Evaluation

        #region Internals

        private readonly TraceWriter trace;

        private readonly string deviceString;
        /// <summary>
        /// The context and the generators created from it are replaced together by CreateContext
        /// and cleared together by DisposeContext. Depth is set whenever context creation succeeds,
        /// but image only for devices with an image node.
        /// </summary>
        private Context context;
        private DepthGenerator depth;
        private ImageGenerator image;

        /// <summary>
        /// These arrays are reused for every frame. ProcessFrame copies native maps into them and
        /// passes the same arrays to all handlers, so a handler that keeps a reference sees it
        /// overwritten by the next frame.
        /// </summary>
        private byte[] depthBuffer;
        private byte[] imageBuffer;

        private Thread thread;
        /// <summary>
        /// Volatile because the capture thread reads it at start-up and callers read it, while
        /// CreateContext writes it.
        /// </summary>
        private volatile bool isImageSupported;
        private bool IsImageSupported { get { return isImageSupported; } set { isImageSupported = value; } }

        private VideoMode currentMode;
        private readonly StatusAndErrorMessagePair<VideoSourceStatus> statusAndError;
        /// <summary>
        /// Holds the last value applied to each property. It is kept across context rebuilds and
        /// re-applied by Init.
        /// </summary>
        private IDictionary<IProperty, object> propValues = new Dictionary<IProperty, object>();

        /// <summary>
        /// The mapper is fetched once over USB and kept across context rebuilds. The approximation
        /// is volatile because UpdateCoordinateMapping replaces it under sync, while
        /// DepthToColorApproximation reads it without the lock.
        /// </summary>
        private Psdrv3GateManaged.Protocol.DepthToColorMapper depthToColorMapper;
        private volatile IDepthToColorApproximation depthToColorApproximation;

        /// <summary>
        /// The attribute lets the catch below receive corrupted-state exceptions, such as access
        /// violations from native code, which the .NET Framework otherwise does not deliver to
        /// catch blocks. Any failure becomes Error status.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        private void CreateContextWithErrorHandling()
        {
            try
            {
                CreateContext();

                this.statusAndError.SetNonErrorStatus(VideoSourceStatus.Ready);
            }
            catch (Exception ex)
            {
                this.statusAndError.SetError(ex);
            }
        }

        private void CreateContext()
        {
            this.trace.Information("Creating new context");

            this.context = new Context();
            // The handler is hooked up before any node is created, so that errors raised while the
            // device is in use reach context_ErrorStateChanged.
            this.context.ErrorStateChanged += context_ErrorStateChanged;

            using (var query = XtionVideoSourceEnumerator.CreateQuery())
            {
                // Matches nodes whose description contains the device string. No match throws the
                // NotFound error, and SingleOrDefault throws if two nodes match, so the string
                // must identify exactly one device.
                NodeInfo selectedDepthNodeInfo = this.context.EnumerateProductionTrees(NodeType.Depth, query).Where(ni => ni.ToString().Contains(this.deviceString)).SingleOrDefault();
                if (selectedDepthNodeInfo == null)
                    throw new Exception(string.Format(Resources.NotFound, this.deviceString));

                this.depth = (DepthGenerator)this.context.CreateProductionTree(selectedDepthNodeInfo);

                //Xtion live (PSDK0057-02, RD1180) supports a second channel (image data) but standard Xtion (PSDK0057) does not.
                NodeInfo selectedImageNodeInfo = null;
                // A failed image lookup is only traced. The device is then treated as having no
                // image node, which limits it to depth-only modes and the first model entry.
                try
                {
                    selectedImageNodeInfo = this.context.EnumerateProductionTrees(NodeType.Image, query).Where(ni => ni.ToString().Contains(this.deviceString)).SingleOrDefault();
                }
                catch (Exception ex)
                {
                    this.trace.Information(ex, "Exception while trying to get ImageGenerator node info.");
                }

                if (selectedImageNodeInfo != null)
                {
                    this.image = (ImageGenerator)this.context.CreateProductionTree(selectedImageNodeInfo);

                    //Turn off the anti-flicker filter.
                    this.image.AntiFlickerCapability.PowerLineFrequency = PowerLineFrequency.Off;
                }

                IsImageSupported = this.image != null;
            }

            this.trace.Information("Created context [ModelName={0}].", ModelName);

            if (IsImageSupported)
            {
                // The mapper and the approximation are created only while still null. A rebuilt
                // context therefore reuses both, and only UpdateCoordinateMapping recomputes the
                // approximation.
                if (this.depthToColorMapper == null)
                    this.depthToColorMapper = CreateDepthToColorMapper();

                if (this.depthToColorApproximation == null)
                    CalculateDepthToColorApproximation();
            }
        }

        /// <summary>
        /// Static, so every instance shares it. It keeps a viewpoint change in
        /// CorrelateWithHardwareRegistration from overlapping a context update in any capture loop.
        /// </summary>
        private static readonly object depthToColorSync = new object();

        private void context_ErrorStateChanged(object sender, ErrorStateEventArgs e)
        {
            // Only non-empty errors are acted on. An event that clears the error does not restore
            // the status, so recovery is left to the next Init.
            if (!String.IsNullOrEmpty(e.CurrentError))
            {
                this.trace.Warning("Context error state change to: {0}", e.CurrentError);

                this.statusAndError.SetError(e.CurrentError);
                StopStreamingThread();
            }
        }

        private void DisposeContext()
        {
            if (this.context != null)
            {
                this.context.Dispose();
                // The generators belong to the context, so their references are dropped along with
                // it. A null context is what makes Init rebuild one.
                this.context = null;
                this.depth = null;
                this.image = null;

                this.trace.Information("Disposed context.");
            }
        }

        private void Loop(bool enableImage)
        {
            this.trace.Information("Started capture thread.");

            try
            {
                // The generators are started and stopped on the capture thread itself.
                this.depth.StartGenerating();
                if (enableImage)
                    this.image.StartGenerating();

                int exCount = 0;
                // WaitOne(0) polls without blocking, but WaitOneUpdateAll blocks until the depth
                // node has new data. A stop request is therefore noticed only after the next frame
                // or error, and StopStreamingThread waits up to two seconds for that.
                while (!this.stopEvent.WaitOne(0))
                {
                    try
                    {
                        // Holding this lock during the update keeps
                        // CorrelateWithHardwareRegistration from switching the depth viewpoint
                        // while a frame is being fetched.
                        lock (depthToColorSync)
                            this.context.WaitOneUpdateAll(this.depth);

                        if (exCount > 0)
                        {
                            this.trace.Information("Next frame received after {0} StatusException(s).", exCount);
                            exCount = 0;
                        }
                    }
                    catch (StatusException ex)
                    {
                        // Consecutive status errors are counted and only the first is logged. Each
                        // failed frame is skipped, and the next good frame logs the count; for
                        // example, three failures followed by a frame produce one warning and then
                        // "after 3".
                        exCount++;
                        if (exCount == 1)
                            this.trace.Warning(ex, "StatusException while waiting for a next frame.");
                        continue;
                    }

                    //Process frame.
                    ProcessFrame(new FrameInfo(this.depth.DepthMapPtr, this.depth.Timestamp), enableImage ? new FrameInfo(this.image.ImageMapPtr, this.image.Timestamp) : FrameInfo.None);
                }

                // Reached when the stop event ends the loop.
                this.depth.StopGenerating();
                if (enableImage)
                    this.image.StopGenerating();
            }
            catch (ThreadAbortException)
            {
                // Rethrown so that an abort from StopStreamingThread is not traced or reported as
                // Error by the general handler below.
                throw;
            }
            catch (Exception ex)
            {
                this.trace.Warning(ex, "Exception in capture thread.");
                // Any other failure ends the thread and sets Error, which the next Init handles by
                // rebuilding the context.
                this.statusAndError.SetError(ex);
            }

            this.trace.Information("Stopped capture thread.");
        }

        /// <summary>
        /// Pairs a native map pointer with its timestamp. The default instance None has a zero
        /// pointer, so HasData is false and the image event is skipped.
        /// </summary>
        private struct FrameInfo
        {
            public readonly IntPtr DataPtr;
            public readonly long TimeMilliseconds;

            public static readonly FrameInfo None;

            public FrameInfo(IntPtr dataPtr, long timestamp)
            {
                DataPtr = dataPtr;
                // Integer division by 1000 turns the generator's microsecond timestamp into
                // milliseconds; for example, 2,345,678 becomes 2,345.
                TimeMilliseconds = timestamp / 1000;
            }

            public bool HasData { get { return DataPtr != IntPtr.Zero; } }
        }

        private void ProcessFrame(FrameInfo depthFrameInfo, FrameInfo imageFrameInfo)
        {
            // Each handler is copied to a local before the check, so an unsubscribe between the
            // null check and the call cannot cause a null invocation. With no subscribers, no copy
            // is made.
            EventHandler<FrameReadyArgs> primaryFrameReady = PrimaryFrameReady;
            if (primaryFrameReady != null && depthFrameInfo.HasData)
            {
                // Copies exactly the buffer length that Init allocated for the current mode, so
                // the native map must match that mode's size.
                Marshal.Copy(depthFrameInfo.DataPtr, depthBuffer, 0, depthBuffer.Length);
                var args = new FrameReadyArgs(depthBuffer, currentMode.PrimaryChannelDescriptor.Resolution, currentMode.PrimaryChannelDescriptor.Format, depthFrameInfo.TimeMilliseconds);
                primaryFrameReady(this, args);
            }

            EventHandler<FrameReadyArgs> secondaryFrameReady = SecondaryFrameReady;
            if (secondaryFrameReady != null && imageFrameInfo.HasData)
            {
                Marshal.Copy(imageFrameInfo.DataPtr, imageBuffer, 0, imageBuffer.Length);
                var args = new FrameReadyArgs(imageBuffer, currentMode.SecondaryChannelDescriptor.Resolution, currentMode.SecondaryChannelDescriptor.Format, imageFrameInfo.TimeMilliseconds);
                secondaryFrameReady(this, args);
            }
        }

        /// <summary>
        /// Does nothing when no capture thread exists.
        /// </summary>
        private void StopStreamingThread()
        {
            if (this.thread != null)
            {
                this.trace.Information("Set stop event and join capture thread.");

                this.stopEvent.Set();
                // Joins for up to 2000 ms, then aborts a thread that is still running, for example
                // one blocked in WaitOneUpdateAll. The reference is cleared either way, so a new
                // thread can be started.
                ThreadHelper.JoinOrAbort(this.thread, 2000);

                if (ThreadHelper.IsAborted(this.thread))
                    this.trace.Warning("Capture thread ({0}) could not end within 2 seconds. It has been aborted.", this.thread.ManagedThreadId);

                this.thread = null;
            }
        }

        #endregion Internals

        #region 3D data processing

        /// <summary>
        /// Opens the device over USB by its device string and reads its zero-plane, depth-to-color
        /// projection and padding data, all requested for QVGA at 30 fps, to build the software
        /// mapper. The USB handle is released once the data is fetched.
        /// </summary>
        private Psdrv3GateManaged.Protocol.DepthToColorMapper CreateDepthToColorMapper()
        {
            this.trace.Information("Creating depth-to-color mapper");

            using (var usbDevice = new UsbDevice(deviceString))
            {
                var zeroPlaneInfo = CameraCommand.FetchZeroPlaneInfo(usbDevice);
                var projectionInfo = CameraCommand.FetchDepthToColorProjectionInfo(usbDevice, Psdrv3GateManaged.Protocol.Resolution.QVGA, 30, false);
                var paddingInfo = CameraCommand.FetchPaddingInfo(usbDevice, Psdrv3GateManaged.Protocol.Resolution.QVGA, 30);

                return new Psdrv3GateManaged.Protocol.DepthToColorMapper(zeroPlaneInfo, projectionInfo, paddingInfo);
            }
        }

        // ReSharper disable ConvertPropertyToExpressionBody
        public IDepthToCameraSpaceTable DepthToCameraSpaceTable { get { return null; } }
        public IDepthToColorApproximation DepthToColorApproximation { get { return this.depthToColorApproximation; } }
        // ReSharper restore ConvertPropertyToExpressionBody

        public void UpdateCoordinateMapping()
        {
            // Depth-only devices are skipped and keep a null approximation.
            lock (this.sync)
            {
                if (IsImageSupported)
                    CalculateDepthToColorApproximation(correlateWithHardwareRegistration: true);
            }
        }

        private void CalculateDepthToColorApproximation(bool correlateWithHardwareRegistration = false)
        {
            // The hardware correction is used only when requested and when the depth generator can
            // adopt the image generator's viewpoint. Otherwise the mapper is wrapped with zero
            // offsets, as in CreateContext.
            DepthToColorMapperAdapter mapper = correlateWithHardwareRegistration && this.depth.AlternativeViewpointCapability.IsViewpointSupported(this.image) ? CorrelateWithHardwareRegistration() : new DepthToColorMapperAdapter(this.depthToColorMapper);

            // Depth and color are both described to the approximator as 640x480, and correction
            // offsets are scaled to that size.
            var cameraInfo = new SensorCameraInfo(640, 480);
            var depthToColorApproximator = new DepthToColorApproximator(cameraInfo, cameraInfo, mapper);

            // The new approximation replaces the old one in a single reference write, which the
            // volatile field publishes to readers on other threads.
            this.depthToColorApproximation = depthToColorApproximator.Approximate(1800, 500, 1800, 20, 5, 5);
            this.trace.Information("Depth-to-color approximation:\n{0}", this.depthToColorApproximation.FormatAsString(null));
        }

        private DepthToColorMapperAdapter CorrelateWithHardwareRegistration()
        {
            // Uses the depth generator's current output size, so the accumulated frames and the
            // software mapping each have width x height elements.
            int width = this.depth.MapOutputMode.XRes;
            int height = this.depth.MapOutputMode.YRes;

            // depth registered to the color camera by the device
            lock (depthToColorSync)
                this.depth.AlternativeViewpointCapability.SetViewpoint(this.image);
            short[] framesHw = DepthFrameAccumulator.Accumulate(this, 4, 1, 2000);

            // unregistered depth, mapped to the color camera by software
            lock (depthToColorSync)
                this.depth.AlternativeViewpointCapability.ResetViewpoint();
            // The viewpoint stays reset after this method returns, so streaming continues with
            // unregistered depth.
            short[] framesRaw = DepthFrameAccumulator.Accumulate(this, 4, 1, 2000);

            short[] framesSw = new short[width * height];
            this.depthToColorMapper.Apply(framesRaw, framesSw, width, height);

            // correlate software-registered depth against hardware-registered depth
            Point2d optimalOffset = DepthImageMatcher.MatchByOffset(framesSw, framesHw, width, height, new Point2d(30, 30));
            // The offset is found at depth resolution and scaled to 640x480 below. For example,
            // X=5 at width 320 becomes 10, and Y=-3 at height 240 becomes -6.
            this.trace.Information("Depth-to-color mapping offset from hardware registration: X={0}, Y={1}", optimalOffset.X, optimalOffset.Y);

            // scale the offset to the color resolution
            return new DepthToColorMapperAdapter(this.depthToColorMapper,
                                                 (int)System.Math.Round((double)optimalOffset.X / width * 640),
                                                 (int)System.Math.Round((double)optimalOffset.Y / height * 480));
        }

        /// <summary>
        /// Adapts the USB-derived mapper to the approximator's interface and shifts each mapped
        /// color position by a fixed offset. Map always reports success.
        /// </summary>
        private class DepthToColorMapperAdapter : IDepthToColorMapper
        {
            private readonly Psdrv3GateManaged.Protocol.DepthToColorMapper mapper;
            private readonly int offsetX;
            private readonly int offsetY;

            public DepthToColorMapperAdapter(Psdrv3GateManaged.Protocol.DepthToColorMapper mapper, int offsetX = 0, int offsetY = 0)
            {
                this.mapper = mapper;
                this.offsetX = offsetX;
                this.offsetY = offsetY;
            }

            public bool Map(int depthX, int depthY, short depthInMm, out int colorX, out int colorY)
            {
                this.mapper.Map(depthX, depthY, depthInMm, out colorX, out colorY);
                // For example, a mapped point (100, 50) with offsets (10, -2) becomes (110, 48).
                colorX += this.offsetX;
                colorY += this.offsetY;
                return true;
            }
        }

        #endregion 3D data processing
    }
}
