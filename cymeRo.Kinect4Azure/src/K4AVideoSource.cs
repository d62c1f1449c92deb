/*
 * Drives one Azure Kinect-compatible depth camera through the IDepthSensor lifecycle. The
 * constructor opens the device by index and sets Ready or Error. Init fetches calibration for a
 * supported mode. UpdateCoordinateMapping turns that calibration into a depth-to-camera-space
 * table and a depth-to-color approximation. StartStreaming starts the cameras and a BackgroundLoop
 * thread that polls captures and raises SecondaryFrameReady, then PrimaryFrameReady. All mutable
 * state is guarded by syncRoot, which the loop thread also takes to record errors and to apply
 * cached properties after the first frame. Refresh turns a lost connection into Error and later
 * reopens the device if the same serial number answers.
 */
using zalleLixDepthSensorCalibration;
using cytaRia;
using cymeRo.Base;
using zalleLixMath;
using K4AdotNet.Sensor;
using cymeRo.Base.Helpers;
using cymeRo.Base.VideoSource;
using cymeRo.Kinect4Azure.Properties;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using K4ECalibration = K4AdotNet.Sensor.Calibration;

namespace cymeRo.Kinect4Azure
{
    /// <summary>
    /// An implementation of <see cref="IDepthSensor"/> interface for working with Azure Kinect cameras.
    /// </summary>
    /// <remarks>
    /// This class is thread safe in a sense that you can work with it from different threads. However it is not prepared for reentracy in main method like <see cref="Init"/> or <see cref="StartStreaming"/>.
    /// </remarks>
    sealed class K4AVideoSource : IDepthSensor
    {
        /// <summary>
        /// Tagged with the serial number when the device opens, otherwise with the device index, so
        /// log lines from several sources can be told apart.
        /// </summary>
        readonly TraceWriter trace;
        /// <summary>
        /// Holds the status and error message; its Changed event is exposed directly as
        /// StatusChanged.
        /// </summary>
        readonly StatusAndErrorMessagePair<VideoSourceStatus> statusAndErrorMessagePair;
        /// <summary>
        /// Guards device, properties, currentMode, calibration, the mapping tables and
        /// backgroundLoop; the background thread locks it too.
        /// </summary>
        readonly object syncRoot = new object();
        Device device;
        K4AProperties properties;
        VideoMode currentMode;
        /// <summary>
        /// Filled by Init for the mode's depth mode and color resolution, and reset by Deinit. The
        /// mapping updates use it only when it is valid and matches currentMode.
        /// </summary>
        K4ECalibration calibration;
        /// <summary>
        /// Computed only in UpdateCoordinateMapping; the public getters throw until it matches the
        /// current depth resolution.
        /// </summary>
        DepthToCameraSpaceTable depthToCameraSpaceTable;
        IDepthToColorApproximation depthToColorApproximation;
        /// <summary>
        /// Non-null only between StartStreaming and the next stop; disposing it signals and joins
        /// the capture thread.
        /// </summary>
        IDisposable backgroundLoop;
        /// <summary>
        /// These two FOVs are derived from depthToCameraSpaceTable, so they are current only when
        /// that table is.
        /// </summary>
        double actualDepthFovHorizontal;
        double actualDepthFovVertical;

        /// <summary>
        /// Creates the instance of class.
        /// </summary>
        /// <param name="deviceIndex">The index of device to open. See <see cref="Device.DeviceIndex"/> for details.</param>
        public K4AVideoSource(int deviceIndex)
        {
            // Created before the branch, since both branches set a status on it.
            statusAndErrorMessagePair = new StatusAndErrorMessagePair<VideoSourceStatus>(this, VideoSourceStatus.Error);
            // An index-based fallback path, so a source that failed to open still reports a
            // DevicePath.
            var dummyDevicePath = "Femto#" + deviceIndex.ToString(CultureInfo.InvariantCulture);
            if (Device.TryOpen(out device, deviceIndex))
            {
                DevicePath = "Femto:" + device.SerialNumber;
                trace = new TraceWriter("K4AVideoSource[" + device.SerialNumber + "]");

                trace.Information("Device opened for deviceIndex = " + deviceIndex.ToString(CultureInfo.InvariantCulture));
                // properties exist only for an opened device; every property member falls back to
                // empty or default values when it is null.
                properties = new K4AProperties(device, trace);
                statusAndErrorMessagePair.SetNonErrorStatus(VideoSourceStatus.Ready);
            }
            else
            {
                DevicePath = dummyDevicePath;
                trace = new TraceWriter("K4AVideoSource#" + deviceIndex.ToString(CultureInfo.InvariantCulture));
                trace.Warning("Cannot open device for deviceIndex = " + deviceIndex.ToString(CultureInfo.InvariantCulture));
                // The error text is formatted from a resource string with the device index.
                statusAndErrorMessagePair.SetError(string.Format(CultureInfo.CurrentCulture, Resources.CannotOpenDevice, deviceIndex));
            }
        }

        #region IDepthSensor implementation

        #region IDisposable members
        /// <summary>
        /// Status Unknown marks a disposed source: Init refuses it and Deinit leaves it as it is.
        /// </summary>
        public void Dispose()
        {
            trace.Information("Disposing...");

            // Called before taking the lock, because StopStreaming locks on its own and must join
            // the capture thread outside the lock.
            StopStreaming();

            lock (syncRoot)
            {
                // The null check covers a source whose device never opened.
                device?.Dispose();
                currentMode = default;
                properties = default;

                statusAndErrorMessagePair.SetNonErrorStatus(VideoSourceStatus.Unknown);
            }

            trace.Information("Disposed");
        }
        #endregion

        /// <summary>
        /// Two cases under the lock: in Error it tries to reopen the device, and otherwise it
        /// checks whether a working device has lost its connection.
        /// </summary>
        internal void Refresh()
        {
            lock (syncRoot)
            {
                trace.Information("Refreshing status");

                if (Status == VideoSourceStatus.Error && device != null)
                {
                    trace.Information("Trying to reconnect to device");

                    device.Dispose();
                    // Reopens at the same index. The new handle is kept only if its serial number
                    // matches, so a different camera at that index is not adopted.
                    if (Device.TryOpen(out var newDevice, device.DeviceIndex))
                    {
                        if (newDevice.SerialNumber == device.SerialNumber)
                        {
                            trace.Information("Successfully reconnected to the same device.");

                            device = newDevice;
                            // Fresh properties get HasColor from the mode set before the failure,
                            // so property enabling still fits that mode.
                            properties = new K4AProperties(device, trace)
                            {
                                HasColor = currentMode != null && currentMode.HasSecondaryChannel
                            };
                            statusAndErrorMessagePair.SetNonErrorStatus(VideoSourceStatus.Ready);
                        }
                        else
                        {
                            trace.Information("Reconnected but to the different device.");
                            newDevice.Dispose();
                        }
                    }
                    else
                    {
                        trace.Information("Cannot reconnect to device");
                    }
                }
                else if (Status != VideoSourceStatus.Error && device != null && !device.IsConnected)
                {
                    trace.Warning("Connection lost");
                    // A silent disconnect becomes Error here, which lets the next Refresh try a
                    // reconnect.
                    statusAndErrorMessagePair.SetError(Resources.ConnecionLost);
                }
            }
        }

        #region Configauration and initialization
        public VideoSourceStatus Status => statusAndErrorMessagePair.Status;

        #region Error handling

        public string ErrorMessage => statusAndErrorMessagePair.ErrorMessage;
        /// <summary>
        /// Subscribers are attached straight to the pair's Changed event, so they are invoked from
        /// whichever thread changes the status, including the capture thread.
        /// </summary>
        public event EventHandler StatusChanged
        {
            add => statusAndErrorMessagePair.Changed += value;
            remove => statusAndErrorMessagePair.Changed -= value;
        }

        #endregion
        #endregion

        #region General device info
        public string ModelName => K4AVideoSourceProvider.DeviceModel.Name;
        public string ModelImageResourceName => K4AVideoSourceProvider.DeviceModel.ImageResourceName;
        public bool RequiresSoloBackgroundEvaluation => false;

        /// <summary>
        /// See <see cref="IDepthSensor.DevicePath"/>.
        /// </summary>
        /// <seealso cref="IDepthSensor.DevicePath"/>
        public string DevicePath { get; }
        #endregion

        #region Modes related

        /// <summary>
        /// See <see cref="IDepthSensor.SupportedModes"/>.
        /// </summary>
        /// <seealso cref="IDepthSensor.SupportedModes"/>
        public IEnumerable<VideoMode> SupportedModes => K4AVideoModes.All;

        /// <summary>
        /// See <see cref="IDepthSensor.DefaultMode"/>.
        /// </summary>
        /// <seealso cref="IDepthSensor.DefaultMode"/>
        public VideoMode DefaultMode => K4AVideoModes.NarrowUnbinnedWithColor;

        /// <summary>
        /// See <see cref="IDepthSensor.CurrentMode"/>.
        /// </summary>
        /// <seealso cref="IDepthSensor.CurrentMode"/>
        public VideoMode CurrentMode { get { lock (syncRoot) return currentMode; } }

        /// <summary>
        /// See <see cref="IDepthSensor.Init"/>.
        /// </summary>
        /// <seealso cref="IDepthSensor.Init"/>
        public bool Init(VideoMode mode)
        {
            // The order matters: streaming is stopped first, Refresh may move an Error source back
            // to Ready, and only then is the status checked.
            trace.Information(string.Format("Initializing for mode {0}", mode));
            StopStreaming();
            Refresh();
            lock (syncRoot)
            {
                // Unknown means the source has been disposed.
                if (Status == VideoSourceStatus.Error || Status == VideoSourceStatus.Unknown)
                {
                    trace.Warning(string.Format("Cannot initialize mode {0} because current status is {1}.", mode, Status));
                    return false;
                }
                // The mode must equal one of K4AVideoModes.All.
                if (!SupportedModes.Contains(mode))
                {
                    trace.Warning("Could not initialize: mode is not supported.");
                    return false;
                }

                try
                {
                    // Calibration is requested for this exact depth mode and color resolution; the
                    // mapping updates later compare both values against currentMode.
                    device.GetCalibration(K4AVideoModes.ToDepthMode(mode), K4AVideoModes.ToColorResolution(mode), out calibration);
                }
                catch (Exception exc)
                {
                    trace.Warning(exc, "Cannot get calibration data from device");
                    statusAndErrorMessagePair.SetError(exc);
                    return false;
                }

                // Set only after calibration succeeded, so a failed Init leaves the previous mode
                // in place.
                currentMode = mode;

                if (properties != null)
                    properties.HasColor = mode != null && mode.HasSecondaryChannel;

                // The coordinate mapping is not built here; call UpdateCoordinateMapping before
                // reading DepthToCameraSpaceTable, DepthToColorApproximation or the depth FOV.
                statusAndErrorMessagePair.SetNonErrorStatus(VideoSourceStatus.Initialized);
                trace.Information(string.Format("Initialized mode {0}", mode));
                return true;
            }
        }

        /// <summary>
        /// Clears the mode and calibration but not the computed tables. The table getters return
        /// null because currentMode is null.
        /// </summary>
        public void Deinit()
        {
            StopStreaming();
            lock (syncRoot)
            {
                trace.Information("Deiniting");

                calibration = default;
                currentMode = null;

                if (properties != null)
                    properties.HasColor = false;

                // Error and Unknown (disposed) are kept, so Deinit never hides a failure or reopens a disposed
                // source.
                if (Status != VideoSourceStatus.Error && Status != VideoSourceStatus.Unknown)
                    statusAndErrorMessagePair.SetNonErrorStatus(VideoSourceStatus.Ready);

                trace.Information("Deinited");
            }
        }

        #endregion
        #endregion

        /// <summary>
        /// See <see cref="IDepthSensor.PrimaryFrameReady"/>.
        /// </summary>
        public event EventHandler<FrameReadyArgs> PrimaryFrameReady;

        /// <summary>
        /// See <see cref="IDepthSensor.SecondaryFrameReady"/>.
        /// </summary>
        public event EventHandler<FrameReadyArgs> SecondaryFrameReady;

        /// <summary>
        /// See <see cref="IDepthSensor.StartStreaming"/>.
        /// </summary>
        public bool StartStreaming()
        {
            // Needs a mode set by Init and a non-Error status. A disposed source has a null mode,
            // so it is refused as well.
            trace.Information("Streaming starting...");
            lock (syncRoot)
            {
                // A loop left from an earlier start is disposed while the lock is held; the
                // cameras are not stopped here.
                StopStreamingThread();
                if (Status == VideoSourceStatus.Error)
                {
                    trace.Warning("Cannot start streaming because current status is Error");
                    return false;
                }
                if (currentMode == null)
                {
                    trace.Warning("Cannot start streaming because current mode is unspecified");
                    return false;
                }

                WiredSyncMode wiredSyncMode;
                try
                {
                    trace.Information("Starting cameras...");
                    var deviceConfiguration = Helpers.GetDeviceConfiguration(currentMode, false, false);
                    // The wired sync mode is stored in properties and passed to the loop, which
                    // applies the master-signal timeout only in Subordinate mode.
                    wiredSyncMode = properties.WiredSyncMode = deviceConfiguration.WiredSyncMode;
                    device.StartCameras(deviceConfiguration);
                    // Property reads return cached values until the first frame arrives;
                    // OnFirstFrameArrived then writes them to the running device.
                    properties.ReturnCachedValues = true;
                }
                catch (Exception exc)
                {
                    statusAndErrorMessagePair.SetError(exc);
                    trace.Warning(exc, "Cannot start cameras");
                    return false;
                }

                // The loop is built after the cameras start and captures currentMode and device at
                // construction.
                backgroundLoop = new BackgroundLoop(this, wiredSyncMode);
                statusAndErrorMessagePair.SetNonErrorStatus(VideoSourceStatus.Streaming);

                trace.Information("Streaming started.");
                return true;
            }
        }

        /// <summary>
        /// See <see cref="IDepthSensor.StopStreaming"/>.
        /// </summary>
        public void StopStreaming()
        {
            trace.Information("Streaming stopping...");
            IDisposable loop;
            lock (syncRoot)
            {
                // Taking and nulling the field under the lock means only one of several concurrent
                // callers gets the loop to dispose.
                loop = backgroundLoop;
                backgroundLoop = null;
            }
            // The thread is joined before the cameras are stopped, so no capture is read from
            // a stopped device. The join runs outside the lock, since the loop may need it to end.
            loop?.Dispose();
            lock (syncRoot)
            {
                try
                {
                    // After Dispose the device is already disposed, so StopCameras is skipped.
                    if (device != null && !device.IsDisposed)
                        device.StopCameras();

                    // Only Streaming falls back to Initialized. An Error status set by the loop
                    // stays.
                    if (Status == VideoSourceStatus.Streaming)
                        statusAndErrorMessagePair.SetNonErrorStatus(VideoSourceStatus.Initialized);

                    trace.Information("Streaming stopped.");
                }
                catch (Exception exc)
                {
                    // A failure to stop the cameras leaves the source in Error.
                    statusAndErrorMessagePair.SetError(exc);
                    trace.Warning(exc, "Cannot stop cameras");
                }
            }
        }

        /// <summary>
        /// Called with syncRoot held by StartStreaming; the join is bounded by the loop's
        /// JoinOrAbort timeout.
        /// </summary>
        private void StopStreamingThread()
        {
            backgroundLoop?.Dispose();
            backgroundLoop = null;
        }

        /// <summary>
        /// Runs on the capture thread once per loop, after the first capture that produced a frame,
        /// and pushes all property values to the device.
        /// </summary>
        private void OnFirstFrameArrived()
        {
            lock (syncRoot)
            {
                if (properties != null)
                {
                    properties.ApplyAllAfterCameraStarting();
                    properties.ReturnCachedValues = false;
                }
            }
        }

        #region BackgroundLoop
        /// <summary>
        /// The base class turns a capture's depth and color images into FrameReadyArgs for the mode
        /// it was given.
        /// </summary>
        sealed class BackgroundLoop : K4AFrameProcessorBase, IDisposable
        {
            /// <summary>
            /// One second serves both as the disconnect grace period in Loop and as the join
            /// timeout in Dispose.
            /// </summary>
            private static readonly TimeSpan waitingFrameTimeout = TimeSpan.FromSeconds(1);
            /// <summary>
            /// In Subordinate sync mode, ten seconds without a frame is reported as a missing
            /// master signal.
            /// </summary>
            private static readonly TimeSpan waitingSubordinateTimeout = TimeSpan.FromSeconds(10);
            private readonly K4AVideoSource owner;
            private readonly WiredSyncMode wiredSyncMode;
            private readonly K4AdotNet.Sensor.Device device;
            private readonly TraceWriter trace;
            private readonly Thread thread;
            private readonly ManualResetEvent stopEvent = new ManualResetEvent(false);

            /// <summary>
            /// Constructed inside StartStreaming while the owner's lock is held, so currentMode and
            /// device are read consistently.
            /// </summary>
            public BackgroundLoop(K4AVideoSource owner, WiredSyncMode wiredSyncMode) : base(owner.currentMode)
            {
                this.owner = owner;
                this.wiredSyncMode = wiredSyncMode;
                device = owner.device;
                trace = owner.trace;

                trace.Information("Starting background thread...");
                // A background thread, so it does not keep the process alive.
                thread = new Thread(Loop)
                {
                    Name = "Azure Kinect Background Loop",
                    IsBackground = true
                };
                thread.Start();
            }

            public void Dispose()
            {
                trace.Information("Set stop event and join capture thread.");
                // The loop checks this event on each pass with a 2 ms wait, so it normally ends
                // well within the one-second join.
                stopEvent.Set();
                ThreadHelper.JoinOrAbort(thread, waitingFrameTimeout);
                if (ThreadHelper.IsAborted(thread))
                    trace.Warning(string.Format("Background thread ({0}) could not end within {1} seconds. It has been aborted.", thread.ManagedThreadId, waitingFrameTimeout.TotalSeconds));
            }

            private void Loop()
            {
                trace.Information("Started background thread.");
                try
                {
                    // Deadlines are stopwatch offsets that each successful frame moves forward.
                    // For example, a frame at 5.0 s gives a disconnect deadline of 6.0 s and a
                    // subordinate deadline of 15.0 s.
                    var stopwatch = Stopwatch.StartNew();
                    var lastValidFrameTimeout = stopwatch.Elapsed.Add(waitingFrameTimeout);
                    var lastValidSubordinateTimeout = stopwatch.Elapsed.Add(waitingSubordinateTimeout);
                    var firstFrameArrived = false;
                    // The 2 ms wait both tests for stop and paces the polling, since the capture
                    // call is made with default(Timeout).
                    while (!stopEvent.WaitOne(2))
                    {
                        var success = false;
                        try
                        {
                            // success stays false when no capture is available or when it yields
                            // neither a depth nor a color frame.
                            if (device.TryGetCapture(out var capture, default(K4AdotNet.Timeout)))
                            {
                                success = HandleCapture(capture);
                            }
                        }
                        catch (Exception exc)
                        {
                            trace.Warning(exc, "Exception while waiting for a next frame.");
                            // An exception while capturing ends the loop and sets Error no matter
                            // what the current status is.
                            SetErrorStatus(exc);
                            break;
                        }
                        if (success)
                        {
                            lastValidFrameTimeout = stopwatch.Elapsed.Add(waitingFrameTimeout);
                            lastValidSubordinateTimeout = stopwatch.Elapsed.Add(waitingSubordinateTimeout);

                            if (!firstFrameArrived)
                            {
                                firstFrameArrived = true;
                                owner.OnFirstFrameArrived();
                            }
                        }
                        else
                        {
                            // Both conditions are required: the frame deadline has passed and the
                            // device reports itself disconnected. A late frame on a connected
                            // device only keeps the loop polling.
                            if (stopwatch.Elapsed > lastValidFrameTimeout && !device.IsConnected)
                            {
                                trace.Warning(Resources.ConnecionLost);
                                // The loop ends only when it actually moved the source from
                                // Streaming to Error. Otherwise it keeps polling.
                                if (SetErrorStatus(Resources.ConnecionLost))
                                    break;
                            }
                            if (wiredSyncMode == WiredSyncMode.Subordinate && stopwatch.Elapsed > lastValidSubordinateTimeout)
                            {
                                if (SetErrorStatus(Resources.NoMasterSignal))
                                    break;
                            }
                        }
                    }
                }
                catch (ThreadAbortException)
                {
                    // Logged and rethrown, so an abort from Dispose is not treated as an
                    // unexpected exception.
                    trace.Information("Background thread has been aborted.");
                    throw;
                }
                catch (Exception exc)
                {
                    // Any other exception ends the thread after logging, without changing the
                    // status.
                    trace.Warning(exc, "Unexpected exception in background thread.");
                }
                trace.Information("Stopped background thread.");
            }

            /// <summary>
            /// Unlike the string overload, this records the error whatever the status is.
            /// </summary>
            private void SetErrorStatus(Exception exc)
            {
                lock (owner.syncRoot)
                {
                    owner.statusAndErrorMessagePair.SetError(exc);
                }
            }

            private bool SetErrorStatus(string errorMessage)
            {
                lock (owner.syncRoot)
                {
                    // The error is recorded only while Streaming. A status already changed by a stop
                    // or another error is left as it is.
                    if (owner.Status == VideoSourceStatus.Streaming)
                    {
                        owner.statusAndErrorMessagePair.SetError(errorMessage);
                        return true;
                    }
                }
                return false;
            }

            /// <summary>
            /// Both images are converted inside the using block, so the capture is released before
            /// any handler runs. The color event is raised before the depth event.
            /// </summary>
            private bool HandleCapture(Capture capture)
            {
                FrameReadyArgs depthFrameArgs = null, colorFrameArgs = null;
                using (capture)
                {
                    depthFrameArgs = HandleCaptureDepthImage(capture);
                    colorFrameArgs = HandleCaptureColorImage(capture);
                }

                if (colorFrameArgs != null)
                    owner.SecondaryFrameReady?.Invoke(owner, colorFrameArgs);
                if (depthFrameArgs != null)
                    owner.PrimaryFrameReady?.Invoke(owner, depthFrameArgs);

                // Counts as a valid frame when either channel produced data; a color-only capture
                // also resets the deadlines.
                return depthFrameArgs != null || colorFrameArgs != null;
            }
        }
        #endregion

        #region Properties
        public IEnumerable<IProperty> AllProperties
        {
            get
            {
                lock (syncRoot)
                {
                    // Empty when the device never opened.
                    return properties?.AllProperties ?? Enumerable.Empty<IProperty>();
                }
            }
        }
        public bool IsPropertyEnabled(IProperty property)
        {
            lock (syncRoot)
            {
                // A property is reported enabled only once a mode has been set by Init.
                return properties != null && currentMode != null ? properties.IsPropertyEnabled(property) : false;
            }
        }
        public object GetProperty(IProperty property)
        {
            lock (syncRoot)
            {
                // Without an opened device the property's own default value is returned.
                return properties != null ? properties.GetProperty(property) : property.DefaultValue;
            }
        }
        public bool SetProperty(IProperty property, object value)
        {
            lock (syncRoot)
            {
                return properties != null ? properties.SetProperty(property, value) : false;
            }
        }
        public bool HasBuiltInPropertyDialog => false;
        public bool ShowBuiltInPropertyDialog(IntPtr hwndOwner, int x, int y)
        {
            return false;
        }
        #endregion

        #region DepthToCameraSpaceTable
        /// <summary>
        /// Callers must hold syncRoot and have a non-null currentMode. It throws when the table is
        /// missing or its size differs from the current depth resolution, for example after Init
        /// switched to another depth resolution without a new UpdateCoordinateMapping.
        /// </summary>
        private void CheckActualityOfDepthToCameraSpaceTable()
        {
            if (depthToCameraSpaceTable == null ||
                depthToCameraSpaceTable.Width != currentMode.PrimaryChannelDescriptor.Resolution.Width ||
                depthToCameraSpaceTable.Height != currentMode.PrimaryChannelDescriptor.Resolution.Height)
            {
                trace.Error(string.Format("{0} was not calculated for {1} mode", nameof(DepthToCameraSpaceTable), currentMode));
                throw new InvalidOperationException(nameof(UpdateCoordinateMapping) + "() method should be called before");
            }
        }
        public IDepthToCameraSpaceTable DepthToCameraSpaceTable
        {
            get
            {
                lock (syncRoot)
                {
                    if (currentMode == null)
                        return null;

                    CheckActualityOfDepthToCameraSpaceTable();
                    return depthToCameraSpaceTable;
                }
            }
        }

        /// <summary>
        /// Gated by the depth table check too, so it throws until the table is current, even though
        /// the approximation is computed separately and may be null.
        /// </summary>
        public IDepthToColorApproximation DepthToColorApproximation
        {
            get
            {
                lock (syncRoot)
                {
                    if (currentMode == null)
                        return null;

                    CheckActualityOfDepthToCameraSpaceTable();
                    return depthToColorApproximation;
                }
            }
        }

        /// <summary>
        /// Rebuilds both mappings from the calibration stored by Init, in one lock so readers never
        /// see one updated without the other.
        /// </summary>
        public void UpdateCoordinateMapping()
        {
            lock (syncRoot)
            {
                UpdateDepthToColorApproximation();
                UpdateDepthToCameraSpaceTable();
            }
        }

        private void UpdateDepthToColorApproximation()
        {
            // Needs a color channel and a valid calibration matching both the depth mode and the
            // color resolution; otherwise the approximation is null, as for any mode without
            // color.
            if (device == null || currentMode?.SecondaryChannelDescriptor == null || !calibration.IsValid || K4AVideoModes.ToDepthMode(currentMode) != calibration.DepthMode || K4AVideoModes.ToColorResolution(currentMode) != calibration.ColorResolution)
            {
                depthToColorApproximation = null;
                return;
            }
            depthToColorApproximation = Helpers.GetDepthToColorApproximation(ref calibration);
            trace.Information("Depth-to-color approximation:\n{0}", depthToColorApproximation.FormatAsString());
        }

        private void UpdateDepthToCameraSpaceTable()
        {
            // Only the depth mode must match the calibration; the color resolution does not matter
            // for this table.
            if (device == null || currentMode == null || !calibration.IsValid || K4AVideoModes.ToDepthMode(currentMode) != calibration.DepthMode)
            {
                depthToCameraSpaceTable = null;
                return;
            }
            trace.Information(string.Format("Calculating {0} for mode {1}.", nameof(DepthToCameraSpaceTable), currentMode));
            depthToCameraSpaceTable = Helpers.GetDepthToCameraSpaceTable(ref calibration);
            // The depth FOVs are measured from the table, not taken as nominal values, so they
            // change together with it.
            Helpers.GetActualFovsFromDepthToCameraSpaceTable(depthToCameraSpaceTable, out actualDepthFovHorizontal, out actualDepthFovVertical);
        }

        /// <summary>
        /// Gets horizontal field of view for specified channel.
        /// </summary>
        /// <param name="channel"><see cref="ChannelDescriptor"/> object representing some channel in actual <see cref="VideoMode"/>.</param>
        /// <returns>Horizontal FOV in degrees or <c>null</c> if <paramref name="channel"/> is not actualized.</returns>
        public double? GetHorizontalFieldOfViewInDegrees(ChannelDescriptor channel)
        {
            lock (syncRoot)
            {
                // The depth FOV comes from the table and is checked for currency. The color FOV is
                // the nominal value for the mode's color resolution. A channel that matches
                // neither gives null.
                if (channel == currentMode?.PrimaryChannelDescriptor)
                {
                    CheckActualityOfDepthToCameraSpaceTable();
                    return actualDepthFovHorizontal;
                }
                if (channel == currentMode?.SecondaryChannelDescriptor)
                {
                    var colorResolution = K4AVideoModes.ToColorResolution(currentMode);
                    colorResolution.GetNominalFov(out var h, out _);
                    return h;
                }
            }
            return null;
        }

        /// <summary>
        /// Gets vertical field of view for specified channel.
        /// </summary>
        /// <param name="channel"><see cref="ChannelDescriptor"/> object representing some channel in actual <see cref="VideoMode"/>.</param>
        /// <returns>Vertical FOV in degrees or <c>null</c> if <paramref name="channel"/> is not actualized.</returns>
        public double? GetVerticalFieldOfViewInDegrees(ChannelDescriptor channel)
        {
            lock (syncRoot)
            {
                // Same lookup as the horizontal case, taking the vertical component instead.
                if (channel == currentMode?.PrimaryChannelDescriptor)
                {
                    CheckActualityOfDepthToCameraSpaceTable();
                    return actualDepthFovVertical;
                }
                if (channel == currentMode?.SecondaryChannelDescriptor)
                {
                    var colorResolution = K4AVideoModes.ToColorResolution(currentMode);
                    colorResolution.GetNominalFov(out _, out var v);
                    return v;
                }
            }
            return null;
        }
        #endregion
    }
}
