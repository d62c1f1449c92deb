using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;

using cytaRia;
using zalleLixMath;
using cymeRo.Base;
using cymeRo.Base.GyroSource;
using cymeRo.Base.GyroSource.Helpers;
using cymeRo.Base.Helpers;
using cymeRo.JoyCon.Internals;
using cymeRo.JoyCon.Properties;

namespace cymeRo.JoyCon
{
    /// <summary>
    /// A Joy-Con as a gyro source, over <see cref="JoyConDevice"/>. The controller is polled from
    /// TryReinit until Dispose, so battery, buttons and rotation stay current while not tracking.
    /// Holding ZL (left) or ZR (right) for two seconds asks to toggle recording.
    /// </summary>
    internal sealed class JoyConGyroSource : IGyroSource, IDisposable
    {
        private static readonly TraceWriter trace = new TraceWriter(typeof (JoyConGyroSource));

        private static readonly CustomCalibrationSerializer<CalibrationData> calibrationSerializer = new CustomCalibrationSerializer<CalibrationData>();

        /// <summary>
        /// Gyroscope samples averaged for the zero calibration: about two seconds.
        /// </summary>
        private const int CalibrationSamplesCount = 2 * Protocol.STANDARD_REPORTS_PER_SECOND * 3;

        private readonly string devicePath;

        private readonly Buttons startStopButton;

        private readonly bool isLeft;

        private readonly StatusAndErrorMessagePair<GyroSourceStatus> status;

        private readonly ButtonStateTracker startStopButtonTracker = new ButtonStateTracker();

        private readonly Rumbler rumbler;

        private readonly IImuFilter filter = new MadgwickImuFilter();

        private readonly object syncRoot = new object();

        private JoyConDevice device;

        private CalibrationData factoryCalibration;

        /// <summary>
        /// The gyroscope zero of a custom calibration; null while none is loaded.
        /// </summary>
        private Point3d? customGyroOrigin;

        private Quaternion rotation = Quaternion.Identity;

        private TimeSpan rotationTimeStamp;

        private BatteryLevel batteryLevel = BatteryLevel.Unknown;

        /// <summary>
        /// Sees every report while a calibration runs.
        /// </summary>
        private volatile Action<StandardReport> reportObserver;

        public JoyConGyroSource(string devicePath, bool isLeft)
        {
            this.devicePath = devicePath;
            this.isLeft = isLeft;
            startStopButton = isLeft ? Buttons.ZL : Buttons.ZR;
            status = new StatusAndErrorMessagePair<GyroSourceStatus>(this, GyroSourceStatus.Error);
            status.Changed = (s, e) => StatusChanged?.Invoke(this, e);
            rumbler = new Rumbler(p => device.StartRumble((bool) p), p => device.StopRumble());
            startStopButtonTracker.LongClick += HandleLongClick;
        }

        public string ModelName => JoyConGyroSourceProvider.Model.Name;

        public string ModelImageResourceName => JoyConGyroSourceProvider.Model.ImageResourceName;

        public string DevicePath => devicePath;

        public IEnumerable<IProperty> AllProperties => Enumerable.Empty<IProperty>();

        public bool SetProperty(IProperty property, object value) => false;

        public object GetProperty(IProperty property) => null;

        public bool IsPropertyEnabled(IProperty property) => false;

        public bool HasMagnetometer => false;

        public GyroSourceStatus Status => status.Status;

        public string ErrorMessage => status.ErrorMessage;

        public event EventHandler StatusChanged;

        public event EventHandler<CancelEventArgs> ToggleStartStop;

        public string ToggleStartStopShortcut => Resources.ToggleStartStopShortcut;

        public Quaternion CurrentRotation
        {
            get
            {
                lock (syncRoot)
                    return rotation.ToStudioCoordinateSystem();
            }
        }

        public void GetCurrentRotationAndItsTimeStamp(out Quaternion rotation, out TimeSpan timeStamp)
        {
            lock (syncRoot)
            {
                rotation = this.rotation.ToStudioCoordinateSystem();
                timeStamp = rotationTimeStamp;
            }
        }

        public BatteryLevel BatteryLevel => batteryLevel;

        public event EventHandler BatteryLevelChanged;

        public event EventHandler<RawGyroDataPackageEventArgs> RawGyroDataPackageReceived;

        public int RawGyroDataPackageSize => Protocol.STANDARD_REPORT_LENGTH;

        public int ExpectedRawGyroDataPackagesPerSecond => Protocol.STANDARD_REPORTS_PER_SECOND;

        /// <summary>
        /// Opens the controller again and starts polling it; a custom calibration stays applied.
        /// </summary>
        public bool TryReinit()
        {
            lock (syncRoot)
            {
                CloseDevice();
                try
                {
                    device = new JoyConDevice(devicePath);
                    factoryCalibration = device.Attach();
                    if (customGyroOrigin.HasValue)
                        device.ApplyManualCalibration(customGyroOrigin.Value);
                    device.ReportArrived += HandleReportArrived;
                    device.StateReadingHalted += HandleStateReadingHalted;
                    device.StartPolling();
                }
                catch (Exception ex)
                {
                    trace.Warning(ex, $"Can't attach JoyCon {devicePath}");
                    CloseDevice();
                    status.SetError(ex);
                    return false;
                }
            }
            status.SetNonErrorStatus(GyroSourceStatus.Ready);
            return true;
        }

        public bool StartTracking()
        {
            if (Status == GyroSourceStatus.Error)
                return false;

            status.SetNonErrorStatus(GyroSourceStatus.Tracking);
            return true;
        }

        public void StopTracking()
        {
            if (Status == GyroSourceStatus.Tracking)
                status.SetNonErrorStatus(GyroSourceStatus.Ready);
        }

        public void InformAboutHalt()
        {
            rumbler.Pulse(Rumbler.HaltPulseDuration, true);
        }

        public bool IsCalibrated => customGyroOrigin.HasValue;

        /// <summary>
        /// The controller's calibration with the custom gyroscope zero, as a data contract; empty
        /// while no custom calibration is loaded. Setting an empty array goes back to the
        /// controller's own zero.
        /// </summary>
        public byte[] CalibrationData
        {
            get
            {
                lock (syncRoot)
                    return customGyroOrigin.HasValue ? calibrationSerializer.Serialize(EffectiveCalibration) : new byte[0];
            }
            set
            {
                lock (syncRoot)
                {
                    customGyroOrigin = value != null && value.Length > 0 ? calibrationSerializer.Deserialize(value).GyroOrigin : null;
                    if (customGyroOrigin.HasValue)
                        device?.ApplyManualCalibration(customGyroOrigin.Value);
                    else
                        device?.ApplyManualCalibration(factoryCalibration.IsValid ? factoryCalibration.GyroOrigin : Vector3d.Zero);
                }
            }
        }

        public string CalibrationInformation
        {
            get
            {
                lock (syncRoot)
                    return EffectiveCalibration.ToString();
            }
        }

        private CalibrationData EffectiveCalibration
        {
            get
            {
                var result = factoryCalibration;
                if (customGyroOrigin.HasValue)
                    result.GyroOrigin = customGyroOrigin.Value;
                return result;
            }
        }

        /// <summary>
        /// Waits for the start/stop button to be pressed and let go, then averages the gyroscope
        /// for about two seconds while the controller lies still; the mean is the new zero.
        /// </summary>
        public bool RunCalibration(IProgressView progressView)
        {
            if (device == null)
                return false;

            var canceled = new ManualResetEvent(false);
            EventHandler<EventArgs> handleCancel = (s, e) => canceled.Set();
            progressView.Cancel += handleCancel;
            try
            {
                progressView.Stage = Resources.CalibrationStage_WaitForButton;
                progressView.Prompt = Resources.CalibrationPrompt_WaitForButton;

                var released = new ManualResetEvent(false);
                var wasPressed = false;
                reportObserver = r =>
                {
                    if ((r.Buttons & startStopButton) != 0)
                        wasPressed = true;
                    else if (wasPressed)
                        released.Set();
                };
                if (WaitHandle.WaitAny(new WaitHandle[] {canceled, released}) == 0)
                    return false;

                progressView.Stage = Resources.CalibrationStage_Accumulation;
                progressView.Prompt = Resources.CalibrationPrompt_Accumulation;

                var accumulated = new ManualResetEvent(false);
                var sum = Vector3d.Zero;
                var count = 0;
                reportObserver = r =>
                {
                    foreach (var data in new[] {r.AccGyroData1, r.AccGyroData2, r.AccGyroData3})
                    {
                        if (count < CalibrationSamplesCount)
                        {
                            sum = sum + data.GyroRaw;
                            count++;
                        }
                    }
                    if (count == CalibrationSamplesCount)
                        accumulated.Set();
                };
                if (WaitHandle.WaitAny(new WaitHandle[] {canceled, accumulated}) == 0)
                    return false;

                var mean = sum / count;
                lock (syncRoot)
                {
                    customGyroOrigin = new Point3d((int) Math.Round(mean.X), (int) Math.Round(mean.Y), (int) Math.Round(mean.Z));
                    device?.ApplyManualCalibration(customGyroOrigin.Value);
                }
                trace.Information($"Calibrated: {CalibrationInformation}");
                return true;
            }
            finally
            {
                reportObserver = null;
                progressView.Cancel -= handleCancel;
            }
        }

        public void Dispose()
        {
            lock (syncRoot)
                CloseDevice();
        }

        private void CloseDevice()
        {
            if (device == null)
                return;

            device.ReportArrived -= HandleReportArrived;
            device.StateReadingHalted -= HandleStateReadingHalted;
            device.Dispose();
            device = null;
        }

        /// <summary>
        /// Runs on a thread-pool thread per report; samples older than the last one the filter
        /// took are skipped by it.
        /// </summary>
        private void HandleReportArrived(object sender, ReportEventArgs e)
        {
            // RawData is the polling buffer, which the next report overwrites.
            var raw = new byte[Protocol.STANDARD_REPORT_LENGTH];
            Array.Copy(e.RawData, raw, raw.Length);
            var report = e.Report;

            lock (syncRoot)
            {
                foreach (var data in new[] {report.AccGyroData1, report.AccGyroData2, report.AccGyroData3})
                {
                    if (filter.Update(data.TimeStamp, ToXyz(data.Acc), ToXyz(data.Gyro)))
                    {
                        var q = filter.CurrentRotation;
                        rotation = new Quaternion(q.W, q.X, q.Y, q.Z);
                        rotationTimeStamp = data.TimeStamp;
                    }
                }
            }

            var level = ToBatteryLevel(report.BatteryStatus);
            if (level != batteryLevel)
            {
                batteryLevel = level;
                BatteryLevelChanged?.Invoke(this, EventArgs.Empty);
            }

            startStopButtonTracker.UpdateState((report.Buttons & startStopButton) != 0, report.TimeStamp);
            reportObserver?.Invoke(report);
            RawGyroDataPackageReceived?.Invoke(this, new RawGyroDataPackageEventArgs(report.TimeStamp, raw, raw.Length));
        }

        private void HandleStateReadingHalted(object sender, StateReadingHaltedEventArgs e)
        {
            trace.Warning(e.Exception, $"JoyCon {devicePath} stopped sending reports");
            status.SetError(e.Exception);
        }

        private void HandleLongClick(object sender, EventArgs e)
        {
            trace.Information(isLeft ? Resources.StartStopButton_Left : Resources.StartStopButton_Right);
            var args = new CancelEventArgs();
            ToggleStartStop?.Invoke(this, args);
            if (!args.Cancel)
                rumbler.Pulse(Rumbler.ClickPulseDuration, false);
        }

        /// <summary>
        /// The charging bit wins; otherwise the level nibble maps Full, Medium, Low, Critical and
        /// Empty to five, three, two, one and zero.
        /// </summary>
        private static BatteryLevel ToBatteryLevel(BatteryStatus battery)
        {
            if ((battery & BatteryStatus.Charging) != 0)
                return BatteryLevel.Charging;

            switch (battery)
            {
                case BatteryStatus.Full:
                    return BatteryLevel.Five;
                case BatteryStatus.Medium:
                    return BatteryLevel.Three;
                case BatteryStatus.Low:
                    return BatteryLevel.Two;
                case BatteryStatus.Critical:
                    return BatteryLevel.One;
                default:
                    return BatteryLevel.Zero;
            }
        }

        private static Xyz<double> ToXyz(Vector3d v)
        {
            return new Xyz<double> {X = v.X, Y = v.Y, Z = v.Z};
        }
    }
}
