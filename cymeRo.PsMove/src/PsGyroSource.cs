using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using zalleLixMath;
using cytaRia;
using cymeRo.Base;
using cymeRo.Base.GyroSource;
using cymeRo.Base.GyroSource.Helpers;
using cymeRo.Base.Helpers;
using cymeRo.BluetoothAndHid;
using cymeRo.PsMove.Internals;

namespace cymeRo.PsMove
{
    /// <summary>
    /// A PS Move as a gyro source, over HID reports. From TryReinit until Dispose the controller
    /// reports continuously, so battery, buttons and rotation stay current while not tracking.
    /// Holding the Move button for two seconds asks to toggle recording.
    /// </summary>
    internal sealed class PsGyroSource : IGyroSource, IDisposable
    {
        /// <summary>
        /// About this many input reports a second, each with two samples.
        /// </summary>
        private const int ReportsPerSecond = 88;

        private static readonly TimeSpan SampleInterval = TimeSpan.FromSeconds(0.5 / ReportsPerSecond);

        private const string CalibrationStage = "Magnetometer calibration";
        private const string CalibrationPrompt = "Turn the controller slowly in all directions";

        private static readonly TraceWriter trace = new TraceWriter(typeof(PsGyroSource));
        private static readonly CustomCalibrationSerializer<Calibration> calibrationSerializer = new CustomCalibrationSerializer<Calibration>();

        /// <summary>
        /// A custom calibration: the magnetometer's zero and per-axis divider that map its readings
        /// onto the unit sphere.
        /// </summary>
        [DataContract]
        internal struct Calibration
        {
            [DataMember]
            public Vector3d MagneticZero;

            [DataMember]
            public Vector3d MagneticDivider;
        }

        public PsGyroSource(string devicePath)
        {
            this.devicePath = devicePath;
            status = new StatusAndErrorMessagePair<GyroSourceStatus>(this, GyroSourceStatus.Error);
            status.Changed = (s, e) => StatusChanged?.Invoke(this, e);
            rumbler = new Rumbler(p => SetRumble(0xC0), p => SetRumble(0));
            startStopButton.LongClick += HandleLongClick;
        }

        public string ModelName => PsGyroSourceProvider.Model.Name;
        public string ModelImageResourceName => PsGyroSourceProvider.Model.ImageResourceName;
        public string DevicePath => devicePath;

        public IEnumerable<IProperty> AllProperties => Enumerable.Empty<IProperty>();
        public bool SetProperty(IProperty property, object value) => false;
        public object GetProperty(IProperty property) => null;
        public bool IsPropertyEnabled(IProperty property) => false;

        public bool HasMagnetometer => true;
        public GyroSourceStatus Status => status.Status;
        public string ErrorMessage => status.ErrorMessage;
        public event EventHandler StatusChanged;
        public event EventHandler<CancelEventArgs> ToggleStartStop;
        public string ToggleStartStopShortcut => null;

        public Quaternion CurrentRotation
        {
            get
            {
                lock (syncRotation)
                    return rotation.ToStudioCoordinateSystem();
            }
        }

        public void GetCurrentRotationAndItsTimeStamp(out Quaternion rotation, out TimeSpan timeStamp)
        {
            lock (syncRotation)
            {
                rotation = this.rotation.ToStudioCoordinateSystem();
                timeStamp = rotationTimeStamp;
            }
        }

        public BatteryLevel BatteryLevel => batteryLevel;
        public event EventHandler BatteryLevelChanged;

        public event EventHandler<RawGyroDataPackageEventArgs> RawGyroDataPackageReceived;
        public int RawGyroDataPackageSize => Zcm1ProtocolImpl.ReportLength;
        public int ExpectedRawGyroDataPackagesPerSecond => ReportsPerSecond;

        /// <summary>
        /// Opens the controller, reads its calibration and starts reading its reports.
        /// </summary>
        public bool TryReinit()
        {
            lock (syncRoot)
            {
                Close();
                try
                {
                    device = new HidDevice(devicePath);
                    device.Open();
                    stream = device.CreateStream(Zcm1ProtocolImpl.ReportLength);
                    protocol.DecodeCalibrationTo(protocol.ReadCalibrationData(device), ref calibration);
                    stopping = false;
                    readingThread = new Thread(ReadReports) { Name = "PsMove:ReadReports", IsBackground = true };
                    readingThread.Start();
                }
                catch (Exception ex)
                {
                    trace.Warning(ex, "Can't open PS Move {0}", devicePath);
                    Close();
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
            rumbler.Pulse(Rumbler.HaltPulseDuration);
        }

        public bool IsCalibrated => customCalibration.HasValue;

        /// <summary>
        /// The magnetometer calibration as a data contract; empty while none is loaded.
        /// </summary>
        public byte[] CalibrationData
        {
            get
            {
                var custom = customCalibration;
                return custom.HasValue ? calibrationSerializer.Serialize(custom.Value) : new byte[0];
            }
            set { customCalibration = value != null && value.Length > 0 ? calibrationSerializer.Deserialize(value) : null; }
        }

        public string CalibrationInformation
        {
            get
            {
                var custom = customCalibration;
                return custom.HasValue ? $"Magnetometer zero: {custom.Value.MagneticZero}  divider: {custom.Value.MagneticDivider}" : null;
            }
        }

        /// <summary>
        /// Collects magnetometer readings while the controller is turned until they cover every
        /// axis, then fits the zero and divider.
        /// </summary>
        public bool RunCalibration(IProgressView progressView)
        {
            var canceled = new ManualResetEvent(false);
            EventHandler<EventArgs> handleCancel = (s, e) => canceled.Set();
            progressView.Cancel += handleCancel;
            try
            {
                progressView.Stage = CalibrationStage;
                progressView.Prompt = CalibrationPrompt;

                var calibrator = new MagneticCalibrator();
                var ready = new ManualResetEvent(false);
                calibrationObserver = (magnetometer, gyro) =>
                {
                    calibrator.Update(magnetometer, gyro);
                    if (calibrator.IsReady)
                        ready.Set();
                };
                if (WaitHandle.WaitAny(new WaitHandle[] { canceled, ready }) == 0)
                    return false;

                calibrationObserver = null;
                Vector3d zero, divider;
                calibrator.Done(out zero, out divider);
                customCalibration = new Calibration { MagneticZero = zero, MagneticDivider = divider };
                return true;
            }
            finally
            {
                calibrationObserver = null;
                progressView.Cancel -= handleCancel;
            }
        }

        public void Dispose()
        {
            lock (syncRoot)
                Close();
        }

        private void ReadReports()
        {
            var buffer = new byte[Zcm1ProtocolImpl.ReportLength];
            var baseTimeSpan = TimeSpan.FromTicks(DateTime.UtcNow.Ticks);
            var stopwatch = Stopwatch.StartNew();
            try
            {
                while (!stopping)
                {
                    stream.Read(buffer, 0, buffer.Length);
                    HandleReport(buffer, baseTimeSpan + stopwatch.Elapsed);
                }
            }
            catch (Exception ex)
            {
                if (!stopping)
                {
                    trace.Warning(ex, "PS Move {0} stopped sending reports", devicePath);
                    status.SetError(ex);
                }
            }
        }

        private void HandleReport(byte[] buffer, TimeSpan timeStamp)
        {
            var state = new PsMoveState();
            if (!protocol.DecodeStateTo(buffer, ref state))
                return;

            var gyro = state.Gyro2 ^ calibration.GyroScale;
            lock (syncRotation)
            {
                UpdateRotation(timeStamp - SampleInterval, state.Accel1, state.Gyro1);
                UpdateRotation(timeStamp, state.Accel2, state.Gyro2);
            }
            calibrationObserver?.Invoke(state.Magnetometer, gyro);

            var level = state.Battery == 0xEE ? BatteryLevel.Charging : (BatteryLevel)Math.Min((int)state.Battery, 5);
            if (level != batteryLevel)
            {
                batteryLevel = level;
                BatteryLevelChanged?.Invoke(this, EventArgs.Empty);
            }
            startStopButton.UpdateState((state.Buttons & Zcm1ProtocolImpl.ButtonMove) != 0, timeStamp);

            var package = new byte[Zcm1ProtocolImpl.ReportLength];
            Array.Copy(buffer, package, package.Length);
            RawGyroDataPackageReceived?.Invoke(this, new RawGyroDataPackageEventArgs(timeStamp, package, package.Length));
        }

        private void UpdateRotation(TimeSpan timeStamp, Point3d accRaw, Point3d gyroRaw)
        {
            var acc = (accRaw - calibration.AccZero) ^ calibration.AccScale;
            var gyro = gyroRaw ^ calibration.GyroScale;
            if (filter.Update(timeStamp, new Xyz<double> { X = acc.X, Y = acc.Y, Z = acc.Z }, new Xyz<double> { X = gyro.X, Y = gyro.Y, Z = gyro.Z }))
            {
                var q = filter.CurrentRotation;
                rotation = new Quaternion(q.W, q.X, q.Y, q.Z);
                rotationTimeStamp = timeStamp;
            }
        }

        /// <summary>
        /// Output report 0x02 sets the sphere colour (bytes 2-4, left dark) and the rumble (byte 6).
        /// </summary>
        private void SetRumble(byte strength)
        {
            var report = new byte[7];
            report[0] = 0x02;
            report[6] = strength;
            stream.Write(report, 0, report.Length);
        }

        private void HandleLongClick(object sender, EventArgs e)
        {
            var args = new CancelEventArgs();
            ToggleStartStop?.Invoke(this, args);
            if (!args.Cancel)
                rumbler.Pulse(Rumbler.ClickPulseDuration);
        }

        /// <summary>
        /// Closing the device ends a pending read, so the reading thread can be joined.
        /// </summary>
        private void Close()
        {
            stopping = true;
            device?.Dispose();
            readingThread?.Join();
            readingThread = null;
            device = null;
            stream = null;
        }

        private readonly string devicePath;
        private readonly IProtocolImpl protocol = new Zcm1ProtocolImpl();
        private readonly StatusAndErrorMessagePair<GyroSourceStatus> status;
        private readonly ButtonStateTracker startStopButton = new ButtonStateTracker();
        private readonly Rumbler rumbler;
        private readonly IImuFilter filter = new MadgwickImuFilter();
        private readonly object syncRoot = new object();
        private readonly object syncRotation = new object();

        private HidDevice device;
        private Stream stream;
        private Thread readingThread;
        private volatile bool stopping;
        private PsMoveCalibration calibration;
        private Calibration? customCalibration;
        private Quaternion rotation = Quaternion.Identity;
        private TimeSpan rotationTimeStamp;
        private BatteryLevel batteryLevel = BatteryLevel.Unknown;
        private volatile Action<Point3d, Vector3d> calibrationObserver;
    }
}
