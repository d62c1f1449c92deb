/*
 * Wraps a RealSense device as a depth sensor with an optional color channel. The constructor
 * probes the device and either builds the property handlers and moves to Ready, or records an
 * error status. Callers then Init a supported mode and StartStreaming; the sensor handler's frame
 * callbacks copy each frame into a reused buffer, rescale depth to millimetres and raise
 * PrimaryFrameReady or SecondaryFrameReady. The status moves from Ready to Initialized to
 * Streaming and back through StopStreaming and Deinit. depthSync guards the current mode and depth
 * buffer, colorSync guards the color buffer, and coordMappingSync guards the calibration objects
 * rebuilt by UpdateCoordinateMapping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using zalleLixDepthSensorCalibration;
using cytaRia;
using zalleLixMath;
using cymeRo.Base;
using cymeRo.Base.Helpers;
using cymeRo.Base.VideoSource;
using cymeRo.RealSense2.Properties;
using Intel.RealSense;

namespace cymeRo.RealSense2
{
    internal class RealSense2VideoSource : IDepthSensor
    {
        /// <summary>
        /// Adapts CoordinateMapper to the mapper interface that the approximator samples, rounding
        /// color coordinates to whole pixels.
        /// </summary>
        private class DepthToColorMapper : IDepthToColorMapper
        {
            private readonly CoordinateMapper coordMapper;

            public DepthToColorMapper(CoordinateMapper coordMapper)
            {
                this.coordMapper = coordMapper;
            }

            public bool Map(int depthX, int depthY, short depthInMm, out int colorX, out int colorY)
            {
                // A negative depth would wrap when cast to ushort, for example -1 becoming 65535,
                // so it is reported as unmappable with (0, 0).
                if (depthInMm < 0)
                {
                    colorX = colorY = 0;
                    return false;
                }
                Vector2d pt = coordMapper.DepthToColor(depthX, depthY, (ushort)depthInMm);
                // Math.Round rounds halves to even, so 2.5 becomes 2 and 3.5 becomes 4.
                colorX = (int)Math.Round(pt.X);
                colorY = (int)Math.Round(pt.Y);
                return true;
            }
        }

        #region Consts

        private const string RECOMMENDED_FIRMWARE_URL_D400 = "https://downloadcenter.intel.com/search?keyword=d400+firmware";

        private const string RECOMMENDED_FIRMWARE_URL_L500 = "https://downloadcenter.intel.com/search?keyword=l500+firmware";

        #endregion

        #region Attributes

        private readonly TraceWriter trace;
        private readonly SensorHandler sensorHandler;
        /// <summary>
        /// Chooses the firmware hint text, and decides whether a preset change made while streaming
        /// restarts the sensor.
        /// </summary>
        private readonly bool isD400Series;

        /// <summary>
        /// Held by the depth callback and by every read of CurrentMode; because the lock is
        /// re-entrant, the callback can read CurrentMode while holding it.
        /// </summary>
        private readonly object depthSync = new object();

        /// <summary>
        /// Held while a color frame is copied and raised; the color callback also takes depthSync
        /// briefly through CurrentMode.
        /// </summary>
        private readonly object colorSync = new object();

        /// <summary>
        /// Guards the two calibration fields, which UpdateCoordinateMapping replaces together.
        /// </summary>
        private readonly object coordMappingSync = new object();

        /// <summary>
        /// Set only when the depth sensor exposes a visual preset; while it is null, the preset
        /// passed to the sensor handler is -1.
        /// </summary>
        private IProperty presetProperty = null;

        private readonly VideoDeviceModelInfo deviceModel;

        private readonly StatusAndErrorMessagePair<VideoSourceStatus> statusAndErrorMessagePair;
        private readonly bool isConnectedOnUsb2;
        private readonly string recommendedFirmwareWarning;

        /// <summary>
        /// Reused across frames instead of allocated per frame, and sized by StartStreaming before
        /// any callback can run.
        /// </summary>
        private byte[] depthBuffer = null;
        private byte[] colorBuffer = null;

        private VideoMode currentMode;
        private IDepthToCameraSpaceTable depthToCameraSpaceTable;
        private IDepthToColorApproximation depthToColorApproximation;
        /// <summary>
        /// Starts empty, so a source that ends construction in an error state exposes no
        /// properties, and every property call returns its default result.
        /// </summary>
        private readonly IReadOnlyDictionary<IProperty, IPropertyHandler> allProps = new Dictionary<IProperty, IPropertyHandler>(0);

        #endregion

        #region Construction / Destruction

        public RealSense2VideoSource(Context context, Device device)
        {
            Device = device;

            string deviceModelName;
            // Any failure while probing is rethrown as InvalidOperationException, so construction
            // never completes on a partly probed device.
            try
            {
                DevicePath = Utils.GetDevicePath(device);
                deviceModelName = Utils.GetModelName(device);
                this.isD400Series = Utils.IsD400Series(device);
                Version curFwVersion = Utils.TryGetFirmwareVersion(device);
                Version recommendedFwVersion = Utils.TryGetRecommendedFirmwareVersion(device);
                // The warning is built only when both versions are known and the current one is
                // older; for example 5.12 against 5.13 produces it, while an unreadable version
                // produces none.
                if (curFwVersion != null && recommendedFwVersion != null && curFwVersion < recommendedFwVersion)
                {
                    string url = this.isD400Series ? RECOMMENDED_FIRMWARE_URL_D400 : RECOMMENDED_FIRMWARE_URL_L500;
                    this.recommendedFirmwareWarning = string.Format(Resources.CameraWarningRecommendedFirmware, curFwVersion, recommendedFwVersion, url);
                }
                this.isConnectedOnUsb2 = Utils.IsConnectedOnUsb2(device);
            }
            catch (Exception tex)
            {
                throw new InvalidOperationException("Error getting information about device", tex);
            }

            // Checked after probing; an empty path or model name is fatal even if every probe call
            // succeeded.
            if (string.IsNullOrEmpty(DevicePath) || string.IsNullOrEmpty(deviceModelName))
            {
                throw new InvalidOperationException("Could not determine device path or model name");
            }

            this.trace = new TraceWriter(
                (deviceModel?.Name ?? deviceModelName) + " [Device=" + DevicePath + "]");

            this.statusAndErrorMessagePair = new StatusAndErrorMessagePair<VideoSourceStatus>(this, VideoSourceStatus.Error);

            this.sensorHandler = new SensorHandler(context, device, trace);
            SupportedModes = sensorHandler.EnumerateVideoModes().ToList().AsReadOnly();

            DefaultMode = sensorHandler.GetDefaultVideoMode();

            // The model lookup also depends on whether any supported mode has a secondary channel.
            this.deviceModel = KnownDeviceModelInfos.GetDeviceModelInfo(device, SupportedModes.Any(m => m.HasSecondaryChannel));

            // Only the first problem found is recorded: USB 2 comes before a missing depth sensor,
            // which comes before having no usable modes. In each of these cases no properties are
            // created.
            if (this.isConnectedOnUsb2)
            {
                statusAndErrorMessagePair.SetError(Resources.CameraWarningUsb2);
            }
            else if (!sensorHandler.HasDepth)
            {
                statusAndErrorMessagePair.SetError(Resources.CameraErrorNoDepthSensor);
            }
            else if (!SupportedModes.Any())
            {
                statusAndErrorMessagePair.SetError(Resources.CameraErrorNoSuitableVideoModes);
            }
            else
            {
                var propsDict = new Dictionary<IProperty, IPropertyHandler>();
                CreateSensorProperties(propsDict);
                allProps = propsDict;

                SetReadyStatus();
            }
        }

        /// <summary>
        /// Releases the sensor handler; the status is left as it was.
        /// </summary>
        public void Dispose()
        {
            sensorHandler.Dispose();
        }

        #endregion

        public Device Device { get; }

        #region IDepthSensor

        public string ModelName => deviceModel?.Name;

        public string ModelImageResourceName => deviceModel.ImageResourceName;

        public string DevicePath { get; }

        public bool RequiresSoloBackgroundEvaluation => true;

        public VideoSourceStatus Status => statusAndErrorMessagePair.Status;

        public string ErrorMessage => statusAndErrorMessagePair.ErrorMessage;

        /// <summary>
        /// Subscriptions are stored on the status holder rather than on this object, so handlers
        /// see every change that holder reports.
        /// </summary>
        public event EventHandler StatusChanged
        {
            add => statusAndErrorMessagePair.Changed += value;
            remove => statusAndErrorMessagePair.Changed -= value;
        }

        /// <summary>
        /// Used after construction and after every Deinit, so the firmware warning returns each
        /// time the source goes back to Ready; Init clears it again.
        /// </summary>
        private void SetReadyStatus()
        {
            statusAndErrorMessagePair.SetNonErrorStatus(VideoSourceStatus.Ready);
            if (recommendedFirmwareWarning != null)
            {
                statusAndErrorMessagePair.SetWarning(recommendedFirmwareWarning);
            }
        }

        /// <summary>
        /// A source that is already in Error is left alone so its existing error message is
        /// kept.
        /// </summary>
        internal void MarkAsDisconnected()
        {
            if (Status != VideoSourceStatus.Error)
            {
                Deinit();
                // Set after Deinit, which would otherwise leave the status at Ready.
                statusAndErrorMessagePair.SetError(Resources.ConnectionLost);
            }
        }

        public IEnumerable<VideoMode> SupportedModes { get; }

        public VideoMode DefaultMode { get; }

        /// <summary>
        /// Read under depthSync because Init writes the mode while frame callbacks may be reading
        /// it.
        /// </summary>
        public VideoMode CurrentMode
        {
            get
            {
                lock (depthSync)
                {
                    return currentMode;
                }
            }
        }

        public double? GetHorizontalFieldOfViewInDegrees(ChannelDescriptor channel)
        {
            var fov = sensorHandler.GetFovInDegrees(channel);
            // Null when the sensor handler has no field of view for the channel; X of the pair is
            // horizontal and Y is vertical.
            return fov.HasValue ? fov.Value.X : null;
        }

        public double? GetVerticalFieldOfViewInDegrees(ChannelDescriptor channel)
        {
            var fov = sensorHandler.GetFovInDegrees(channel);
            return fov.HasValue ? fov.Value.Y : null;
        }

        public event EventHandler<FrameReadyArgs> PrimaryFrameReady;

        public event EventHandler<FrameReadyArgs> SecondaryFrameReady;

        /// <summary>
        /// A started source is closed before reopening in the new mode; a source in Error never
        /// opens.
        /// </summary>
        public bool Init(VideoMode mode)
        {
            // The mode must equal one of the supported modes, so a mode built by the caller has to
            // match one of them.
            if (!SupportedModes.Contains(mode))
            {
                throw new ArgumentOutOfRangeException(nameof(mode));
            }

            // Only Initialized and Error are special-cased; every other status goes straight to
            // Open.
            switch (Status)
            {
                case VideoSourceStatus.Initialized:
                    sensorHandler.Close();
                    break;
                case VideoSourceStatus.Error:
                    return false;
            }

            if (sensorHandler.Open(mode))
            {
                lock (depthSync)
                {
                    currentMode = mode;
                }
                statusAndErrorMessagePair.SetNonErrorStatus(VideoSourceStatus.Initialized);
                // Removes the firmware warning that SetReadyStatus added.
                statusAndErrorMessagePair.ClearWarning();
                return true;
            }

            // A failed open leaves the source in Error, so every later Init returns false at once.
            statusAndErrorMessagePair.SetError(string.Format(Resources.CameraErrorModeInit, mode));

            return false;
        }

        public void Deinit()
        {
            if (Status == VideoSourceStatus.Initialized)
            {
                sensorHandler.Close();
                SetReadyStatus();
            }
        }

        /// <summary>
        /// Any value that is not a boxed int maps to -1: a boxed 3 gives 3, while null or 3.0f
        /// gives -1.
        /// </summary>
        private static int PresetFromPropValue(object value) => (value == null || !(value is int intValue)) ? - 1 : intValue;

        /// <summary>
        /// Reads the preset through GetProperty, so a read that throws is logged and also yields
        /// -1.
        /// </summary>
        private int GetPresetValue() => presetProperty == null ? -1 : PresetFromPropValue(GetProperty(presetProperty));

        public bool StartStreaming()
        {
            /* Do a "warm-up" to resample buffers to be sure that when the codecs are invoked
             * (which runs in parallel on separate threads) we will have no buffers size changes. */
            lock (depthSync)
            {
                // A buffer is kept when its length already matches and is replaced otherwise; for
                // example, a 614400-byte buffer is kept for a mode of that size and reallocated
                // for any other size.
                EnsureBuffer(ref depthBuffer, CurrentMode.PrimaryChannelDescriptor.DataSizeInBytes);
            }

            // Without a secondary channel, colorBuffer keeps whatever it held before, possibly
            // null.
            if (CurrentMode.HasSecondaryChannel)
            {
                lock (colorSync)
                {
                    EnsureBuffer(ref colorBuffer, CurrentMode.SecondaryChannelDescriptor.DataSizeInBytes);
                }
            }

            return StartSensorHandler(GetPresetValue());
        }

        private bool StartSensorHandler(int preset)
        {
            // The frame callbacks are passed on every start, and the status becomes Streaming only
            // if the handler reports success.
            if (sensorHandler.Start(OnDepthFrameArrived, OnColorFrameArrived, preset))
            {
                statusAndErrorMessagePair.SetNonErrorStatus(VideoSourceStatus.Streaming);
                return true;
            }

            statusAndErrorMessagePair.SetError(Resources.CameraErrorStartStreaming);
            return false;
        }

        public void StopStreaming()
        {
            if (Status == VideoSourceStatus.Streaming)
            {
                sensorHandler.Stop();
                statusAndErrorMessagePair.SetNonErrorStatus(VideoSourceStatus.Initialized);
            }
        }

        private void OnDepthFrameArrived(DepthFrame depthFrame)
        {
            lock (depthSync)
            {
                using (new FramesReleaser())
                {
                    // The units are read before the copy because the rescale below works on the
                    // copied buffer, not on the frame.
                    float depthUnits = depthFrame.GetUnits();
                    FrameReadyArgs hybridArgs = ToFrameReadyArgs(depthFrame, CurrentMode.PrimaryChannelDescriptor, depthBuffer);

                    // Runs after the copy and before the event. Because the args hold this same
                    // array, subscribers receive millimetre values.
                    ConvertDepthUnitsIfNeeded(depthBuffer, depthUnits);

                    PrimaryFrameReady?.Invoke(this, hybridArgs);
                }
            }
        }

        private static unsafe void ConvertDepthUnitsIfNeeded(byte[] depthBuffer, float units)
        {
            const float expectedUnits = 0.001f; // meters
            const short invalidDepth = 0;
            const short maxDepth = ushort.MaxValue / 2;
            // Depth already in millimetres is left untouched, and so is a unit of zero or less,
            // which could not give a usable scale.
            if (units == expectedUnits || units <= float.Epsilon) { return; }
            
            // Example: units of 0.00025 m give a scale of 0.25, so a raw 4000 becomes 1000 mm.
            var scale = units / expectedUnits;
            fixed (byte* p = depthBuffer)
            {
                // The buffer is walked as 16-bit samples in the machine's native byte order.
                short* p16 = (short*)p;
                short* endOfBufferPtr = (short*)(p + depthBuffer.Length);
                for (; p16 < endOfBufferPtr; ++p16)
                {
                    short depth = *p16;
                    // Samples are read as signed values, so zero, 32767, and raw values of 32768
                    // or more (which read as negative) are left unchanged.
                    if (depth > 0 && depth != short.MaxValue)
                    {
                        // The product is truncated toward zero, and any result of 32767 or more is
                        // replaced by 0; for example, with a scale of 10 a raw 4000 gives 40000
                        // and becomes 0.
                        int recalcedDepth = (int)(depth * scale);
                        *p16 = recalcedDepth < maxDepth ? (short)recalcedDepth : invalidDepth;
                    }
                }
            }
        }

        private void OnColorFrameArrived(VideoFrame colorFrame)
        {
            lock (colorSync)
            {
                // Copies into colorBuffer under colorSync and raises the event while the lock is
                // still held.
                FrameReadyArgs hybridArgs = ToFrameReadyArgs(colorFrame, CurrentMode.SecondaryChannelDescriptor, colorBuffer);
                SecondaryFrameReady?.Invoke(this, hybridArgs);
            }
        }

        private static FrameReadyArgs ToFrameReadyArgs(VideoFrame originalFrame, ChannelDescriptor channelDesc, byte[] buffer)
        {
            // Copies the smaller of the buffer length and the mode's declared size, and reports
            // that count as the frame size.
            int sizeInBytes = Math.Min(buffer.Length, channelDesc.DataSizeInBytes);
            // Rounds halves to even, so a timestamp of 1234.5 becomes 1234.
            long timestamp = (long)Math.Round(originalFrame.Timestamp);
            long frameNumber = (long)originalFrame.Number;

            Marshal.Copy(originalFrame.Data, buffer, 0, sizeInBytes);

            return new FrameReadyArgs(
                buffer,
                sizeInBytes,
                channelDesc.Resolution,
                channelDesc.Format,
                timestamp,
                frameNumber);
        }

        private void EnsureBuffer(ref byte[] buffer, int length)
        {
            if (buffer == null || buffer.Length != length) { buffer = new byte[length]; }
        }

        #endregion

        #region IDepthToCameraSpaceCalibration & IDepthToColorMapping

        public IDepthToCameraSpaceTable DepthToCameraSpaceTable
        {
            get
            {
                lock (coordMappingSync)
                {
                    return depthToCameraSpaceTable;
                }
            }
        }

        public IDepthToColorApproximation DepthToColorApproximation
        {
            get
            {
                lock (coordMappingSync)
                {
                    return depthToColorApproximation;
                }
            }
        }

        public void UpdateCoordinateMapping()
        {
            // Fetched outside the lock; only the field assignments are guarded.
            CoordinateMapper coordMapper = sensorHandler.GetCoordinateMapper();

            lock (coordMappingSync)
            {
                if (coordMapper != null)
                {
                    this.depthToCameraSpaceTable = CreateDepthToCameraSpaceTable(coordMapper);

                    // Without a color resolution, only the camera-space table is rebuilt and the
                    // color approximation is cleared.
                    this.depthToColorApproximation = coordMapper.ColorResolution.HasValue
                        ? CreateDepthToColorApproximation(coordMapper)
                        : null;
                    if (this.depthToColorApproximation != null)
                    {
                        this.trace.Information("Depth to color approximation" + Environment.NewLine + this.depthToColorApproximation);
                    }
                }
                else
                {
                    // A missing mapper clears both fields, so readers get null instead of
                    // calibration from an earlier mapping.
                    this.depthToCameraSpaceTable = null;
                    this.depthToColorApproximation = null;
                }
            }
        }

        private static IDepthToCameraSpaceTable CreateDepthToCameraSpaceTable(CoordinateMapper mapper)
        {
            // Holds one entry per depth pixel in row-major order, taken at a depth of 1; a 640x480
            // stream gives 307200 entries, with pixel (x, y) at index y*640+x.
            int W = mapper.DepthResolution.Width, H = mapper.DepthResolution.Height;
            
            var values = new Vector2d[W * H];
            for (int y = 0, i = 0; y < H; ++y)
            {
                for (int x = 0; x < W; ++x, ++i)
                {
                    Vector3d pt = mapper.DepthToCameraSpace(x, y, 1d);
                    // The Y value is negated, so the table's Y axis points the opposite way to the
                    // image rows.
                    values[i] = new Vector2d(pt.X, -pt.Y); // invert y
                }
            }

            return new DepthToCameraSpaceTable(W, H, values);
        }

        private static IDepthToColorApproximation CreateDepthToColorApproximation(CoordinateMapper mapper)
        {
            var depthInfo = new SensorCameraInfo(mapper.DepthResolution.Width, mapper.DepthResolution.Height);
            var colorInfo = new SensorCameraInfo(mapper.ColorResolution.Value.Width, mapper.ColorResolution.Value.Height);

            var depthToColorMapper = new DepthToColorMapper(mapper);
            var approximator = new DepthToColorApproximator(depthInfo, colorInfo, depthToColorMapper);

            // The fit uses fixed parameters: a depth of 2500 mm in 500 mm steps within 2500 mm
            // bounds, 20 neighbour columns, and offsets of 4 on each axis.
            return approximator.Approximate(
                depthInMillimeters: 2500,
                stepInMillimeters: 500,
                boundsInMillimeters: 2500,
                neighborColumns: 20,
                offsetX: 4,
                offsetY: 4);
        }

        #endregion

        #region IPropertyProvider

        /// <summary>
        /// Empty when the constructor ended in an error state.
        /// </summary>
        public IEnumerable<IProperty> AllProperties => allProps.Keys;

        public bool IsPropertyEnabled(IProperty property)
        {
            // An unknown property reports false; an exception from the handler is logged and also
            // reports false.
            if (allProps.TryGetValue(property, out IPropertyHandler handler))
            {
                try { return handler.IsEnabled(); }
                catch (Exception tex) { trace.Warning(tex, $"Error in checking availability of property '{property.Name}'"); }
            }

            return false;
        }

        public object GetProperty(IProperty property)
        {
            if (allProps.TryGetValue(property, out IPropertyHandler handler))
            {
                // An unknown property, or a read that throws, returns null.
                try { return handler.GetValue(); }
                catch (Exception tex) { trace.Warning(tex, $"Error in getting value of property '{property.Name}'"); }
            }

            return null;
        }

        public bool SetProperty(IProperty property, object value)
        {
            if (allProps.TryGetValue(property, out IPropertyHandler handler))
            {
                try
                {
                    handler.SetValue(value);
                    // On D400 devices, a preset change made while streaming stops and restarts the
                    // sensor with the new preset, and the result of that restart is returned.
                    if (property == presetProperty
                        && Status == VideoSourceStatus.Streaming
                        && isD400Series)
                    {
                        sensorHandler.Stop();
                        return StartSensorHandler(PresetFromPropValue(value));
                    }
                }
                catch (Exception tex)
                {
                    // On non-D400 devices, a failed write of preset 1 while streaming is retried
                    // by restarting with that preset; any other failure is only logged.
                    if (property == presetProperty && !isD400Series
                        && value is int intPropValue && intPropValue == 1
                        && Status == VideoSourceStatus.Streaming)
                    {
                        // This is to handle a particular case.
                        // For some reason they use 2 presets for L500: default (0), and high accuracy (1) which is custom preset.
                        // Apparently it requires to by re-set when sensor was opened, even if its state is kept in device FW.
                        try
                        {
                            sensorHandler.Stop();
                            return StartSensorHandler(PresetFromPropValue(value));
                        }
                        catch (Exception tex1)
                        {
                            trace.Warning(tex1, "Cannot restart sensor to apply default preset");
                        }
                    }
                    else
                    {
                        trace.Warning(tex, $"Error setting '{property.Name}' to {value}");
                    }
                }
            }

            return false;
        }

        private void CreateSensorProperties(IDictionary<IProperty, IPropertyHandler> propsDict)
        {
            // Each auto-mode boolean is added before the range property that depends on it,
            // because the loop below looks up the auto-mode handler in propsDict and would throw
            // KeyNotFoundException if it were not there yet.
            var opts = new List<Tuple<IProperty, RSOption>>();
            if (sensorHandler.HasColor)
            {
                var autoExpProp = CreateBooleanProperty(sensorHandler.ColorOptions, Intel.RealSense.Option.EnableAutoExposure);
                opts.Add(autoExpProp);
                opts.Add(CreateRangeProperty(sensorHandler.ColorOptions, Intel.RealSense.Option.Exposure, autoExpProp?.Item1 as IBooleanProperty));

                var autoWbProp = CreateBooleanProperty(sensorHandler.ColorOptions, Intel.RealSense.Option.EnableAutoWhiteBalance);
                opts.Add(autoWbProp);
                opts.Add(CreateRangeProperty(sensorHandler.ColorOptions, Intel.RealSense.Option.WhiteBalance, autoWbProp?.Item1 as IBooleanProperty));

                opts.Add(CreateEnumerationProperty(sensorHandler.ColorOptions, Intel.RealSense.Option.PowerLineFrequency));
            }

            if (sensorHandler.HasDepth)
            {
                // Having a preset is a better way than adjusting individual depth params to
                // get optimal depth sensor performance for a certain purpose.
                // zalleLixCapture app can dynamically choose another preset if better depth accuracy is needed.
                var presetProp = CreateEnumerationProperty(sensorHandler.DepthOptions, Intel.RealSense.Option.VisualPreset);
                // Stays null when the depth sensor has no visual preset option.
                presetProperty = presetProp?.Item1;
                opts.Add(presetProp);
            }

            // Options the sensor lacks produce null entries, which are removed so the loop only
            // sees real options.
            opts.RemoveAll(t => t == null);

            foreach (Tuple<IProperty, RSOption> prop in opts)
            {
                IPropertyHandler autoPropHandler = prop.Item1.AutoModeProperty == null ? null : propsDict[prop.Item1.AutoModeProperty];

                // Only the auto-mode link is passed and no parent handler is set, so enabled state
                // depends on read-only status and auto mode alone.
                var h = new RSOptionPropertyHandler(prop.Item2, prop.Item1.GetType(), autoModePropertyHandler: autoPropHandler);
                propsDict.Add(prop.Item1, h);
            }
        }

        private static Tuple<IProperty, RSOption> CreateRangeProperty(IReadOnlyDictionary<Intel.RealSense.Option, RSOption> options,
            Intel.RealSense.Option key, IBooleanProperty autoModeProperty = null)
        {
            if (!options.TryGetValue(key, out RSOption opt))
            {
                return null;
            }

            // Bounds and default are truncated to int, so a minimum of 1.5 becomes 1; a step below
            // 1, such as 0.5, truncates to 0 and is raised to 1.
            int minValue = (int)opt.Min;
            int maxValue = (int)opt.Max;
            int largeChange = Math.Max(1, (int)opt.Step);

            return Tuple.Create((IProperty)new RangeProperty(opt.Name, (int)opt.Default,
                minValue, maxValue, largeChange, autoModeProperty: autoModeProperty), opt);
        }

        private static Tuple<IProperty, RSOption> CreateBooleanProperty(IReadOnlyDictionary<Intel.RealSense.Option, RSOption> options,
            Intel.RealSense.Option key)
        {
            if (!options.TryGetValue(key, out RSOption opt))
            {
                return null;
            }

            // Any nonzero default becomes true.
            return Tuple.Create((IProperty)new BooleanProperty(opt.Name, Convert.ToBoolean(opt.Default)), opt);
        }

        private static Tuple<IProperty, RSOption> CreateEnumerationProperty(IReadOnlyDictionary<Intel.RealSense.Option, RSOption> options,
            Intel.RealSense.Option key)
        {
            if (!options.TryGetValue(key, out RSOption opt))
            {
                return null;
            }

            int minValue = (int)opt.Min;
            // One entry for each integer from Min to Max inclusive: Min 0 and Max 5 give six
            // values, 0 to 5, each labelled with the option's description for that value.
            IEnumerable<int> values = Enumerable.Range(minValue, (int)opt.Max - minValue + 1);
            IEnumerable<string> stringValues = values.Select(v => opt.GetValueDescription(v));

            var propUsage = PropertyUsage.Local;
            // Only the visual preset is flagged easily accessible, in addition to local.
            if (key == Intel.RealSense.Option.VisualPreset)
            {
                propUsage |= PropertyUsage.EasilyAccessible;
            }

            var prop = new EnumerationProperty(opt.Name, (int)opt.Default, values.Cast<object>().ToArray(), stringValues.ToArray(),
                usage: propUsage);

            return Tuple.Create((IProperty)prop, opt);
        }

        #endregion

        #region IPropertyBasedVideoDevice

        public bool HasBuiltInPropertyDialog => true;

        public bool ShowBuiltInPropertyDialog(IntPtr hwndOwner, int x, int y)
        {
            // New window with Intel RealSense tab should be displayed.
            // The tab should contain the same elements as Intel RealSense Depth Quality Tool
            // after a device is logged (required first 3 steps in a HowTo button)
            var page = new AdvancedSettingsDialog();

            page.LoadDeviceInfo(Device);
            page.InitSensorSettingsFor(sensorHandler);

            // Re-set visual preset to default value on each opening
            if (presetProperty != null && presetProperty.IsValueCorrect(0))
            {
                // Goes through SetProperty, so on a D400 that is streaming this restarts the
                // sensor before the dialog opens.
                SetProperty(presetProperty, 0);
            }

            var settingsWindow = new System.Windows.Window
            {
                Width = 600,
                Height = 500,
                Title = ModelName + " Settings",
                WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner
            };

            var wih = new System.Windows.Interop.WindowInteropHelper(settingsWindow);
            // The owner is given as a native handle, so it is attached through the interop helper;
            // this gives CenterOwner a window to centre on.
            wih.Owner = hwndOwner;

            settingsWindow.Content = page;
            // Blocks until the dialog closes; the method returns true whatever the dialog's
            // result.
            settingsWindow.ShowDialog();

            return true;
        }

        #endregion
    }
}
