using System;
using System.Collections.Generic;
using System.Diagnostics;
using cytaRia;
using zalleLixDepthSensorCalibration;
using cymeRo.Base;
using cymeRo.Base.Helpers;
using cymeRo.Base.VideoSource;
using cymeRo.Base.VideoSource.Helpers;
using cymeRo.KinectPsdrv3.Internals;
using cymeRo.KinectPsdrv3.Properties;
using Psdrv3GateManaged.Protocol;

namespace cymeRo.KinectPsdrv3
{
    /// <summary>
    /// Video source representing Microsoft Kinect.
    /// </summary>
    internal class KinectVideoSource : IDepthSensor, IVideoSource
    {
        private static string modelImageResourceNameForXbox =  string.Format("/{0};component/Properties/kinect-xbox.jpg", typeof(KinectVideoSource).Assembly.GetName().Name);
        private static string modelImageResourceNameForWindows = string.Format("/{0};component/Properties/kinect-windows.jpg", typeof(KinectVideoSource).Assembly.GetName().Name);

        private readonly Stopwatch stopwatch = new Stopwatch();
        private readonly object syncRoot = new object();
        private readonly TraceWriter trace;
        private readonly DeviceDescriptor cameraDescr;
        private readonly StatusAndErrorMessagePair<VideoSourceStatus> statusAndErrorMessagePair;
        private Camera camera;
        private Motor motor;
        private VideoMode mode;
        private volatile bool isStreaming;
        private int elevationAngle;
        private readonly BackgroundChanger<int> elevationAngleBackgroundChanger;
        private IDepthToColorApproximation depthToColorApproximation;

        /// <summary>
        /// Initializes a new instance of the <see cref="KinectVideoSource"/> class.
        /// </summary>
        /// <param name="cameraDescr">The Kinect descriptor.</param>
        public KinectVideoSource(DeviceDescriptor cameraDescr)
        {
            trace = new TraceWriter(string.Format("{0} [Device={1}]", typeof(KinectVideoSource).FullName, cameraDescr.ConnectionString));
            trace.Information("Object creating");
            this.cameraDescr = cameraDescr;
            statusAndErrorMessagePair = new StatusAndErrorMessagePair<VideoSourceStatus>(this, VideoSourceStatus.Error);
            stopwatch.Start();
            CreateCamera();
            elevationAngleBackgroundChanger = new BackgroundChanger<int>(SetElevationAngle, TimeSpan.FromSeconds(1));
            trace.Information("Object created");
        }

        /// <summary>
        /// Creates the camera.
        /// </summary>
        /// <returns>'True' if Kinect device is created and initial status is setted; 'false' otherwirse.</returns>
        private bool CreateCamera()
        {
            try
            {
                trace.Information("Camera device creating");
                camera = new Camera(cameraDescr);
                camera.ColorFrameReady += OnColorFrameReady;
                camera.DepthFrameReady += OnDepthFrameReady;
                trace.Information("Camera device created");
                statusAndErrorMessagePair.SetNonErrorStatus(VideoSourceStatus.Ready);
                return true;
            }
            catch (Exception ex)
            {
                trace.Warning(ex, "Camera device creation failed");
                statusAndErrorMessagePair.SetError(ex);
                return false;
            }
        }

        /// <summary>
        /// Destroys the camera.
        /// </summary>
        private void DestroyCamera()
        {
            depthToColorApproximation = null;
            StopStreaming();
            if (camera != null)
            {
                try
                {
                    trace.Information("Camera device disposing");
                    camera.Dispose();
                    trace.Information("Camera device disposed");
                }
                catch (Exception ex)
                {
                    trace.Warning(ex, "Exception during camera disposing");
                }

                camera.ColorFrameReady -= OnColorFrameReady;
                camera.DepthFrameReady -= OnDepthFrameReady;
                camera = null;
            }

            statusAndErrorMessagePair.SetNonErrorStatus(VideoSourceStatus.NotReady);
        }

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            lock (syncRoot)
            {
                trace.Information("Disposing");
                CloseMotor();
                DestroyCamera();
                stopwatch.Stop();
                trace.Information("Disposed");
            }
        }

        /// <summary>
        /// Ensures that the device is correct, it it was needed (e.g. if it was in error state).
        /// </summary>
        internal bool TryToRenewIfNeeded()
        {
            lock (syncRoot)
            {
                if (Status == VideoSourceStatus.Error)
                {
                    DestroyCamera();
                    return CreateCamera();
                }

                return true;
            }
        }

        /// <summary>
        /// Closes the motor.
        /// </summary>
        internal void CloseMotor()
        {
            lock (syncRoot)
            {
                trace.Information("CloseMotor()");
                if (motor != null)
                {
                    try
                    {
                        trace.Information("Motor device disposing");
                        motor.Dispose();
                        trace.Information("Motor device disposed");
                    }
                    catch (Exception ex)
                    {
                        trace.Warning(ex, "Exception during motor disposing");
                    }

                    motor = null;
                    elevationAngle = 0;
                }

                trace.Information("CloseMotor() done");
            }
        }

        /// <summary>
        /// Prepares this object to use the motor specified by the specified descriptor.
        /// </summary>
        /// <param name="motorDescr">The <see cref="DeviceDescriptor"/> of the motor.</param>
        internal void SetMotor(DeviceDescriptor motorDescr)
        {
            lock (syncRoot)
            {
                CloseMotor();
                trace.Information("SetMotor('{0}')", motorDescr.ConnectionString);
                try
                {
                    var m = new Motor(motorDescr);
                    m.Init();
                    elevationAngle = m.MotorPosition;
                    motor = m;
                }
                catch (Exception ex)
                {
                    trace.Warning(ex, "Can't create and init motor '{0}'", motorDescr.ConnectionString);
                }

                trace.Information("SetMotor('{0}') done", motorDescr.ConnectionString);
            }
        }

        /// <summary>
        /// Handles invocations of <see cref="BackgroundChanger{T}.Changed"/> event.
        /// </summary>
        /// <param name="value">New value.</param>
        private void SetElevationAngle(int value)
        {
            Motor m;
            lock (syncRoot)
            {
                m = motor;
            }

            if (m != null)
            {
                m.MotorPosition = value;
            }
        }

        /// <summary>
        /// Handles invocations of <see cref="Camera.ColorFrameReady"/> events.
        /// </summary>
        private void OnColorFrameReady(object src, FrameReadyEventArgs e)
        {
            if (!isStreaming)
            {
                return;
            }

            var handler = SecondaryFrameReady;
            if (handler != null)
            {
                var args = new FrameReadyArgs(e.DataOrNull, new VideoResolution(e.Width, e.Height), VideoFormat.Bgr24, stopwatch.ElapsedMilliseconds, e.FrameNumber);
                handler(this, args);
            }
        }

        /// <summary>
        /// Handles invocations of <see cref="Camera.DepthFrameReady"/> event.
        /// </summary>
        private void OnDepthFrameReady(object src, FrameReadyEventArgs e)
        {
            if (!isStreaming)
            {
                return;
            }

            var handler = PrimaryFrameReady;
            if (handler != null)
            {
                var args = new FrameReadyArgs(e.DataOrNull, new VideoResolution(e.Width, e.Height), VideoFormat.KinectDepth, stopwatch.ElapsedMilliseconds, e.FrameNumber);
                handler(this, args);
            }
        }

        #region Implementation of IVideoSource

        /// <summary>
        /// Gets creation modes supported by this video source.
        /// </summary>
        /// <remarks>
        /// Call this method to get the modes that you can use in <see cref="IVideoSourceProvider.CreateVideoSource" /> or in <see cref="Init(VideoMode)" />.
        /// </remarks>
        /// <value>The sequence of supported creation modes.</value>
        /// <autogeneratedoc />
        public IEnumerable<VideoMode> SupportedModes
        {
            get { return KinectModes.All; }
        }

        /// <summary>
        /// Gets a creation mode that is used by default if it is not explicitly specified.
        /// </summary>
        /// <autogeneratedoc />
        public VideoMode DefaultMode
        {
            get { return KinectModes.VGAat30withRgb; }
        }

        /// <summary>
        /// Initializes this video source using specified mode.
        /// </summary>
        /// <param name="mode">The mode.</param>
        /// <returns>
        /// 'True' if initialization is succesfull and status is switched to <see cref="VideoSourceStatus.Initialized" />; 'false' otherwise.
        /// </returns>
        /// <remarks>
        /// Initialization is not routine that can be invoked often. Usualy it takes several seconds. So, you shouldn't
        /// use this method to switch between modes. Usage scenario is a settings dialog that allows user to choose a
        /// mode explicitly and initialize it when [OK] button pressed.
        /// <para>
        /// In meantime, all other configuration methods of this video source (e.g. those that manage properties) work in
        /// all modes.
        /// </para>
        /// <para>
        /// This method must not be called if the <see cref="Status" /> is not equal to <see cref="VideoSourceStatus.Ready" />,
        /// <see cref="VideoSourceStatus.Stopped" /> or <see cref="VideoSourceStatus.Initialized" />.
        /// </para>
        /// </remarks>
        /// <autogeneratedoc />
        public bool Init(VideoMode mode)
        {
            lock (syncRoot)
            {
                trace.Information("Initializing mode '{0}'", mode);
                CurrentMode = mode;
                if (!TryToRenewIfNeeded())
                {
                    trace.Information("Initialization failed because device is in error state");
                    return false;
                }

                try
                {
                    var hiRes = mode.PrimaryChannelDescriptor.Resolution == VideoResolution.VGA;
                    camera.Init(hiRes);
                }
                catch (Exception ex)
                {
                    trace.Warning(ex, "Initialization failed because of exception");
                    statusAndErrorMessagePair.SetError(ex);
                    return false;
                }

                CalcDepthToColorApproximationIfNeeded();

                    statusAndErrorMessagePair.SetNonErrorStatus(VideoSourceStatus.Initialized);
                    trace.Information("Initialized mode '{0}'", mode);
                    return true;
            }
        }

        /// <summary>
        /// Starts the streaming.
        /// </summary>
        /// <returns>
        /// 'True' if operation is successful; 'false' otherwise.
        /// </returns>
        /// <remarks>
        /// <para>
        /// This method must not be called if the <see cref="Status" /> is not equal to <see cref="VideoSourceStatus.Initialized" />.
        /// </para>
        /// <para>
        /// Note that this method should ensure that the device streams at all requested resolutions and channels.
        /// E.g. if mode contains color and depth then you must to start depth and color streams;
        /// if mode contains two depth channels then you have to stream video in high resolution and hardware-alignment;
        /// etc. The correct this is to bring device to the state when the <see cref="PrimaryFrameReady" /> and
        /// <see cref="SecondaryFrameReady" /> are raised for the <see cref="CurrentMode" /> and frames from this
        /// event handlers cover all channels specified in <see cref="CurrentMode" /></para>
        /// </remarks>
        /// <autogeneratedoc />
        public bool StartStreaming()
        {
            lock (syncRoot)
            {
                trace.Information("StartStreaming()");
                if (camera == null || !camera.IsInitialized || Status == VideoSourceStatus.Error)
                {
                    trace.Information("Streaming is not started - bad status");
                    return false;
                }

                try
                {
                    if (mode.SecondaryChannelDescriptor != null)
                    {
                        camera.IsColorEnabled = true;
                    }

                    camera.IsDepthEnabled = true;
                }
                catch (Exception ex)
                {
                    trace.Warning(ex, "Exception during StartStreaming");
                    camera.IsColorEnabled = false;
                    camera.IsDepthEnabled = false;
                    statusAndErrorMessagePair.SetError(ex);
                    return false;
                }

            statusAndErrorMessagePair.SetNonErrorStatus(VideoSourceStatus.Streaming);
                trace.Information("StartStreaming() done");
                isStreaming = true;
                return true;
            }
        }

        /// <summary>
        /// Stops the streaming.
        /// </summary>
        /// <remarks>
        /// <para>
        /// This method must not be called if the <see cref="Status" /> is not equal to <see cref="VideoSourceStatus.Streaming" />.
        /// </para>
        /// <para>
        /// This method can be called in context of error reporting, so it must not be only correct, but reliable call.
        /// Keep in mind that this method can be called when device is in error state or right after error has been occured.
        /// For example, if <see cref="StartStreaming" /> fails for some reasons then the device might be or not be streaming
        /// and might brings internal error. Thus the call of this method should not be the most reliable operation in the
        /// <see cref="IVideoSource" /> implementation. It should use service calls internaly that can not fail or should
        /// pass all available tests in the unlikely event they fail.
        /// </para>
        /// </remarks>
        /// <autogeneratedoc />
        public void StopStreaming()
        {
            lock (syncRoot)
            {
                trace.Information("StopStreaming()");
                isStreaming = false;
                if (camera != null && camera.IsInitialized)
                {
                    camera.IsColorEnabled = false;
                    camera.IsDepthEnabled = false;
                }

                if (Status == VideoSourceStatus.Streaming)
                {
                    statusAndErrorMessagePair.SetNonErrorStatus(VideoSourceStatus.Initialized);
                }

                trace.Information("StopStreaming() done");
            }
        }

        /// <summary>
        /// Stops streaming if it is, frees all media resources and switches the state to <see cref="VideoSourceStatus.Stopped" />.
        /// </summary>
        /// <remarks>
        /// <para>
        /// This method must not be called if the <see cref="Status" /> is not equal to <see cref="VideoSourceStatus.Initialized" />.
        /// </para>
        /// <para>
        /// This method can be called in context of error reporting, so it must not be only correct, but reliable call.
        /// Keep in mind that this method can be called when device is in error state or right after error has been occured.
        /// For example, if <see cref="StartStreaming" /> fails for some reasons then the device might be or not be streaming
        /// and might brings internal error. Thus the call of this method should not be the most reliable operation in the
        /// <see cref="IVideoSource" /> implementation. It should use service calls internaly that can not fail or should
        /// pass all available tests in the unlikely event they fail.
        /// </para>
        /// </remarks>
        /// <autogeneratedoc />
        public void Deinit()
        {
            StopStreaming();
            lock (syncRoot)
            {
                trace.Information("Deinit()");
                CurrentMode = null;
                if (Status != VideoSourceStatus.Error && Status != VideoSourceStatus.NotReady)
                {
                    statusAndErrorMessagePair.SetNonErrorStatus(VideoSourceStatus.Ready);
                }
            }
        }

        /// <summary>
        /// Adds or removes event handler for frame drop events.
        /// This event fires for each depth frame. Event handler accesses frame buffer passed in
        /// <see cref="IVideoSource.PrimaryFrameReady" /> and <see cref="IVideoSource.SecondaryFrameReady" /> events
        /// by pointer.
        /// Other aspects of events raising are specified in remarks to <see cref="IVideoSource.StartStreaming" />.
        /// </summary>
        /// <autogeneratedoc />
        public event EventHandler<FrameReadyArgs> PrimaryFrameReady;

        /// <summary>
        /// Adds or removes event handler for frames ready events.
        /// This event fires for each color frame (if there is color channel in current mode).
        /// Event handler accesses frame buffer passed in <see cref="IVideoSource.PrimaryFrameReady" /> and
        /// <see cref="IVideoSource.SecondaryFrameReady" /> events by pointer.
        /// </summary>
        /// <autogeneratedoc />
        public event EventHandler<FrameReadyArgs> SecondaryFrameReady;

        /// <summary>
        /// Gets human readable model name, which can be localized, etc..
        /// </summary>
        /// <value>The name of the model.</value>
        public string ModelName
        {
            get
            {
                return cameraDescr.Edition.IsForWidows() ? Resources.ModelNameForWindows :  Resources.ModelNameForXbox;
            }
        }

        /// <summary>
        /// Gets the name of the resource that contains the device image as an embedded resource.
        /// This image should be 200 pixels width and have aspect ratio 4:3 for correct display on devices with DPI 96;
        /// for greater DPI values image will be upscaled to 200*(DPI/96).
        /// </summary>
        /// <value>The name of the model image resource.</value>
        /// <example>
        /// If the device image is contained as an embedded resource then this resource name is
        /// "/cymeRo.SampleVideoSource;component/Resources/device-image.jpg"
        /// </example>
        public string ModelImageResourceName
        {
            get
            {
                return cameraDescr.Edition.IsForWidows() ? modelImageResourceNameForWindows : modelImageResourceNameForXbox;
            }
        }

        /// <summary>
        /// Gets the path to the device in the operating system.
        /// </summary>
        /// <value>The device path.</value>
        /// <example>
        /// For Microsoft PSDrv3-cammatible device it is path to the WinUsb-device.
        /// </example>
        public string DevicePath
        {
            get
            {
                return cameraDescr.ConnectionString;
            }
        }

        /// <summary>
        /// Gets the current creation mode or null if mode is not specified.
        /// </summary>
        /// <value>The current mode.</value>
        /// <autogeneratedoc />
        /// <remarks>
        /// This is a value that was passed to <see cref="Init(VideoMode)" /> method last time.
        /// </remarks>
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

        /// <summary>
        /// Gets the status.
        /// </summary>
        /// <value>The status.</value>
        public VideoSourceStatus Status
        {
            get
            {
                return statusAndErrorMessagePair.Status;
            }
        }

        /// <summary>
        /// Gets the error message, that became cause of the device switching to the <see cref="VideoSourceStatus.Error" />
        /// status, or empty string if device is not in this status.
        /// Value of this property is empty if <see cref="Status" /> is not equals to <see cref="VideoSourceStatus.Error" />.
        /// </summary>
        /// <value>The error message.</value>
        /// <autogeneratedoc />
        public string ErrorMessage
        {
            get 
            {
                return statusAndErrorMessagePair.ErrorMessage;
            }
        }

        /// <summary>
        /// Adds or removes event handler for status change events. Status change event is a notification that
        /// <see cref="Status" /> and/or <see cref="ErrorMessage" /> has changed.
        /// </summary>
        /// <value>The handler.</value>
        /// <autogeneratedoc />
        public event EventHandler StatusChanged
        {
            add
            {
                statusAndErrorMessagePair.Changed += value;
            }

            remove
            {
                statusAndErrorMessagePair.Changed -= value;
            }
        }

        #region Implementation of IPropertiesManager

        /// <summary>
        /// Sets the property value. Needs the source to be in the <see cref="VideoSourceStatus.Ready" />,
        /// <see cref="VideoSourceStatus.Initialized" /> or <see cref="VideoSourceStatus.Stopped" /> state.
        /// </summary>
        /// <param name="property">Property to set value for.</param>
        /// <param name="value">New value.</param>
        /// <returns>'True' if operation is successful, 'false' otherwise.</returns>
        /// <autogeneratedoc />
        public bool SetProperty(IProperty property, object value)
        {
             trace.Information("SetProperty: {0} to {1}", property.Name, value);
             CheckThatPropertyIsElevationAngle(property);

            lock (syncRoot)
            {
                if(!IsPropertyEnabled(property))
                {
                    return false;
                }

                int angle;
                if(!RangeProperty.TryCastValue(value, out angle))
                {
                    return false;
                }

                if (!property.IsValueCorrect(angle))
                {
                    return false;
                }

                bool startCountingAngleTransition = false;
                lock (syncRoot)
                {
                    if (elevationAngle == angle)
                    {
                        return true;
                    }
                    else
                    {
                        elevationAngle = angle;
                        startCountingAngleTransition = Status == VideoSourceStatus.Streaming || Status == VideoSourceStatus.Initialized
                            || Status == VideoSourceStatus.Ready || Status == VideoSourceStatus.Stopped;
                    }
                }

                if (startCountingAngleTransition)
                {
                    elevationAngleBackgroundChanger.SetValue(angle);
                }

                return true;
            }
        }

        /// <summary>
        /// Gets the property value.
        /// </summary>
        /// <param name="property">Property to get value for.</param>
        /// <returns>Property value.</returns>
        /// <exception cref="System.NotSupportedException">
        /// The property is not supported by this source.
        /// </exception>
        /// <autogeneratedoc />
        public object GetProperty(IProperty property)
        {
            CheckThatPropertyIsElevationAngle(property);
            lock (syncRoot)
            {
                return elevationAngle;
            }
        }

        /// <summary>
        /// Checks if the property is available at the moment. Properties can become unavailable if the device
        /// can't manage them at the moment, e.g. in the current hardware mode. Also properties can be unavailable
        /// if the device is not connected.
        /// </summary>
        /// <param name="property">The property.</param>
        /// <returns><value>True</value> if device can manage this property at the moment, <value>false</value> otherwise.</returns>
        public bool IsPropertyEnabled(IProperty property)
        {
            CheckThatPropertyIsElevationAngle(property);
            lock (syncRoot)
            {
                return motor != null;
            }
        }

        private static void CheckThatPropertyIsElevationAngle(IProperty property)
        {
            if(!property.Equals(KinectProperties.ElevationAngle))
            {
                string msg = string.Format(Resources.PropertyIsNotSupported, property);
                throw new NotSupportedException(msg);
            }
        }

        /// <summary>
        /// Gets the properties managed by this object.
        /// </summary>
        /// <value>The properties.</value>
        /// <autogeneratedoc />
        public IEnumerable<IProperty> AllProperties
        {
            get 
            {
                lock (syncRoot)
                {
                    return motor != null ? new IProperty[] { KinectProperties.ElevationAngle } : new IProperty[0];
                }
            }
        }

        #endregion

        /// <summary>
        /// Gets the horizontal field of view in degrees, or null if unknown.
        /// </summary>
        /// <param name="channel">The channel.</param>
        /// <returns>
        /// Horizontal field of view.
        /// </returns>
        /// <autogeneratedoc />
        public double? GetHorizontalFieldOfViewInDegrees(ChannelDescriptor channel)
        {
            return channel.IsDepth ? (double?)58.5 : 62;
        }

        /// <summary>
        /// Gets the vertical field of view in degrees, or null if unknown.
        /// </summary>
        /// <param name="channel">The channel.</param>
        /// <returns>
        /// Vertical field of view.
        /// </returns>
        /// <autogeneratedoc />
        public double? GetVerticalFieldOfViewInDegrees(ChannelDescriptor channel)
        {
            return channel.IsDepth ? (double?)45.6 : 48.6;
        }

        /// <summary>
        /// Gets a value indicating whether video source has built-in properties dialog.
        /// If yes then the application rendering this device could invoke <see cref="ShowBuiltInPropertyDialog" /> method
        /// even if there are no published properties.
        /// </summary>
        /// <autogeneratedoc />
        public bool HasBuiltInPropertyDialog
        {
            get { return false; }
        }

        /// <summary>
        /// Shows the built-in property dialog.
        /// </summary>
        /// <param name="hwndOwner">The HWND owner.</param>
        /// <param name="x">The x.</param>
        /// <param name="y">The y.</param>
        /// <returns>
        /// 'True' if OK pressed, 'false' otherwise (Cancel or dialog errors).
        /// </returns>
        /// <autogeneratedoc />
        public bool ShowBuiltInPropertyDialog(IntPtr hwndOwner, int x, int y)
        {
            return false;
        }

        /// <summary>
        /// Gets the depth-to-color approximation object, or <c>null</c> if approximation is not available.
        /// </summary>
        public IDepthToColorApproximation DepthToColorApproximation
        {
            get
            {
                lock (syncRoot)
                {
                    return depthToColorApproximation;
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether the approximation for current video mode is needed.
        /// </summary>
        public bool NeedsAdjustDepthToColorApproximationForCurrentMode { get { return false; } }

        /// <summary>
        /// Requests application to adjust the <see cref="IDepthToColorApproximation"/> to point distributions,
        /// colleced in current video mode. Could be no-op or render some dialogs.
        /// </summary>
        public void AdjustDepthToColorApproximationForCurrentMode()
        {
        }

        #endregion

        private void CalcDepthToColorApproximationIfNeeded()
        {
            if (depthToColorApproximation != null)
            {
                return;
            }

            var cameraInfo = new SensorCameraInfo(640, 480);
            var calculator = new DepthToColorApproximator(cameraInfo, cameraInfo, new DepthToColorMapperAdapter(camera.DepthToColorMapper));
            depthToColorApproximation = calculator.Approximate(1800, 500, 1800, 20, 5, 5);
            trace.Information("Depth-to-color approximation:\n{0}", depthToColorApproximation.FormatAsString(null));
        }

        #region class DepthToColorMapperAdapter

        private class DepthToColorMapperAdapter : IDepthToColorMapper
        {
            private readonly DepthToColorMapper mapper;

            public DepthToColorMapperAdapter(DepthToColorMapper mapper)
            {
                this.mapper = mapper;
            }

            #region Implementation of IDepthToColorMapper

            public void Map(int depthX, int depthY, short depthInMm, out int colorX, out int colorY)
            {
                mapper.Map(depthX, depthY, depthInMm, out colorX, out colorY);
            }

            #endregion
        }

        #endregion
    }
}
