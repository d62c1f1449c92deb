using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using cytaRia;
using zalleLixMath;
using cymeRo.Base;
using cymeRo.Base.GyroSource;
using cymeRo.Base.GyroSource.Helpers;
using cymeRo.Base.Helpers;
using cymeRo.BluetoothAndHid;

namespace cymeRo.WiiMotionPlus
{
	/// <summary>
	/// A Wii Remote with MotionPlus as a gyro source, over HID reports. From TryReinit until
	/// Dispose the remote sends buttons, accelerometer and MotionPlus data (report 0x35)
	/// continuously, so battery, buttons and rotation stay current while not tracking. Holding A
	/// for two seconds asks to toggle recording.
	/// </summary>
	internal sealed class WiiGyroSource : IGyroSource, IDisposable
	{
		/// <summary>
		/// Report 0x35: id, two button bytes, three accelerometer bytes and 16 extension bytes, the
		/// first six of them MotionPlus data.
		/// </summary>
		internal const int ReportLength = 22;

		private const int ReportsPerSecond = 100;

		/// <summary>
		/// MotionPlus units per degree per second in slow mode; fast mode covers 2000 instead of
		/// 440 degrees per second with the same units.
		/// </summary>
		private const double SlowUnitsPerDegree = 20.0;
		private static readonly double SlowScale = Math.PI / 180.0 / SlowUnitsPerDegree;
		private static readonly double FastScale = SlowScale * 2000.0 / 440.0;

		private const int CalibrationSamplesCount = 2 * ReportsPerSecond;
		private const string CalibrationStage = "Gyroscope zero calibration";
		private const string CalibrationPrompt = "Place the Wii Remote on a flat surface and keep it still";

		private static readonly TraceWriter trace = new TraceWriter(typeof(WiiGyroSource));
		private static readonly CustomCalibrationSerializer<Calibration> calibrationSerializer = new CustomCalibrationSerializer<Calibration>();

		/// <summary>
		/// A custom calibration: the MotionPlus reading at rest.
		/// </summary>
		[DataContract]
		internal struct Calibration
		{
			[DataMember]
			public Vector3d GyroZero;
		}

		public WiiGyroSource(string devicePath)
		{
			this.devicePath = devicePath;
			status = new StatusAndErrorMessagePair<GyroSourceStatus>(this, GyroSourceStatus.Error);
			status.Changed = (s, e) => StatusChanged?.Invoke(this, e);
			rumbler = new Rumbler(p => Write(0x10, 0x01), p => Write(0x10, 0x00));
			startStopButton.LongClick += HandleLongClick;
		}

		public string ModelName => WiiGyroSourceProvider.Model.Name;
		public string ModelImageResourceName => WiiGyroSourceProvider.Model.ImageResourceName;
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
		public string ToggleStartStopShortcut => null;

		public Quaternion CurrentRotation
		{
			get
			{
				lock(syncRotation)
					return rotation.ToStudioCoordinateSystem();
			}
		}

		public void GetCurrentRotationAndItsTimeStamp(out Quaternion rotation, out TimeSpan timeStamp)
		{
			lock(syncRotation)
			{
				rotation = this.rotation.ToStudioCoordinateSystem();
				timeStamp = rotationTimeStamp;
			}
		}

		public BatteryLevel BatteryLevel => batteryLevel;
		public event EventHandler BatteryLevelChanged;

		public event EventHandler<RawGyroDataPackageEventArgs> RawGyroDataPackageReceived;
		public int RawGyroDataPackageSize => ReportLength;
		public int ExpectedRawGyroDataPackagesPerSecond => ReportsPerSecond;

		/// <summary>
		/// Opens the remote, reads its accelerometer calibration, switches the MotionPlus on and
		/// starts reading.
		/// </summary>
		public bool TryReinit()
		{
			lock(syncRoot)
			{
				Close();
				try
				{
					device = new HidDevice(devicePath);
					device.Open();
					stream = device.CreateStream(ReportLength);
					ReadAccelerometerCalibration();
					// MotionPlus without pass-through: initialise at 0xA600F0, then activate at 0xA600FE.
					WriteRegister(0xA600F0, 0x55);
					WriteRegister(0xA600FE, 0x04);
					SetReportingMode();
					Write(0x11, 0x10); // LED 1
					stopping = false;
					readingThread = new Thread(ReadReports) { Name = "Wiimote:ReadReports", IsBackground = true };
					readingThread.Start();
				}
				catch(Exception ex)
				{
					trace.Warning(ex, "Can't open Wiimote {0}", devicePath);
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
			if(Status == GyroSourceStatus.Error)
				return false;
			status.SetNonErrorStatus(GyroSourceStatus.Tracking);
			return true;
		}

		public void StopTracking()
		{
			if(Status == GyroSourceStatus.Tracking)
				status.SetNonErrorStatus(GyroSourceStatus.Ready);
		}

		public void InformAboutHalt()
		{
			rumbler.Pulse(Rumbler.HaltPulseDuration);
		}

		public bool IsCalibrated => customGyroZero.HasValue;

		/// <summary>
		/// The custom MotionPlus zero as a data contract; empty while none is loaded, and setting
		/// an empty array goes back to the nominal zero.
		/// </summary>
		public byte[] CalibrationData
		{
			get
			{
				var zero = customGyroZero;
				return zero.HasValue ? calibrationSerializer.Serialize(new Calibration { GyroZero = zero.Value }) : new byte[0];
			}
			set { customGyroZero = value != null && value.Length > 0 ? calibrationSerializer.Deserialize(value).GyroZero : null; }
		}

		public string CalibrationInformation => $"Gyroscope zero: {GyroZero}";

		/// <summary>
		/// Averages the MotionPlus for about two seconds while the remote lies still; the mean is
		/// the new zero.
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

				var accumulated = new ManualResetEvent(false);
				var sum = Vector3d.Zero;
				var count = 0;
				calibrationObserver = raw =>
				{
					if(count < CalibrationSamplesCount)
					{
						sum = sum + raw;
						count++;
					}
					if(count == CalibrationSamplesCount)
						accumulated.Set();
				};
				if(WaitHandle.WaitAny(new WaitHandle[] { canceled, accumulated }) == 0)
					return false;

				customGyroZero = sum / count;
				trace.Information("Calibrated: {0}", CalibrationInformation);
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
			lock(syncRoot)
				Close();
		}

		/// <summary>
		/// Reads the rates of a 0x35 report: the raw 14-bit pitch, roll and yaw values as X, Y and Z,
		/// and per axis the rad/s one unit stands for (slow or fast mode). False when the extension
		/// bytes hold no MotionPlus data.
		/// </summary>
		internal static bool TryDecodeMotionPlus(byte[] report, out Vector3d raw, out Vector3d scale)
		{
			raw = new Vector3d(
				report[8] | (report[11] & 0xFC) << 6,
				report[7] | (report[10] & 0xFC) << 6,
				report[6] | (report[9] & 0xFC) << 6);
			scale = new Vector3d(
				(report[9] & 0x01) != 0 ? SlowScale : FastScale,
				(report[10] & 0x02) != 0 ? SlowScale : FastScale,
				(report[9] & 0x02) != 0 ? SlowScale : FastScale);
			return report[0] == 0x35 && (report[11] & 0x02) != 0;
		}

		/// <summary>
		/// The accelerometer of a data report in g, from the upper eight bits of each axis and the
		/// remote's zero and one-g readings.
		/// </summary>
		internal static Vector3d DecodeAccelerometer(byte[] report, Vector3d zero, Vector3d oneG)
		{
			return (new Vector3d(report[3], report[4], report[5]) - zero) / (oneG - zero);
		}

		private Vector3d GyroZero => customGyroZero ?? new Vector3d(8192);

		private void ReadReports()
		{
			var buffer = new byte[ReportLength];
			var baseTimeSpan = TimeSpan.FromTicks(DateTime.UtcNow.Ticks);
			var stopwatch = Stopwatch.StartNew();
			try
			{
				for(var count = 1; !stopping; count++)
				{
					stream.Read(buffer, 0, buffer.Length);
					HandleReport(buffer, baseTimeSpan + stopwatch.Elapsed);
					// The battery is reported only on request.
					if(count % (10 * ReportsPerSecond) == 0)
						Write(0x15, 0x00);
				}
			}
			catch(Exception ex)
			{
				if(!stopping)
				{
					trace.Warning(ex, "Wiimote {0} stopped sending reports", devicePath);
					status.SetError(ex);
				}
			}
		}

		private void HandleReport(byte[] buffer, TimeSpan timeStamp)
		{
			if(buffer[0] == 0x20)
			{
				// Status, asked for or after an extension change; after the latter the remote must
				// be told its reporting mode again. Byte 6 is the battery, about 200 when full.
				var level = (BatteryLevel)Math.Min(5, buffer[6] / 40);
				if(level != batteryLevel)
				{
					batteryLevel = level;
					BatteryLevelChanged?.Invoke(this, EventArgs.Empty);
				}
				SetReportingMode();
				return;
			}

			Vector3d raw, scale;
			if(!TryDecodeMotionPlus(buffer, out raw, out scale))
				return;

			var gyro = (raw - GyroZero) ^ scale;
			var acc = DecodeAccelerometer(buffer, accZero, accOneG);
			lock(syncRotation)
			{
				if(filter.Update(timeStamp, ToXyz(acc), ToXyz(gyro)))
				{
					var q = filter.CurrentRotation;
					rotation = new Quaternion(q.W, q.X, q.Y, q.Z);
					rotationTimeStamp = timeStamp;
				}
			}
			calibrationObserver?.Invoke(raw);
			startStopButton.UpdateState((buffer[2] & 0x08) != 0, timeStamp);

			var package = new byte[ReportLength];
			Array.Copy(buffer, package, package.Length);
			RawGyroDataPackageReceived?.Invoke(this, new RawGyroDataPackageEventArgs(timeStamp, package, package.Length));
		}

		/// <summary>
		/// Eight bytes of the EEPROM at 0x16: zero x, y, z, their low bits, one-g x, y, z and theirs.
		/// The reply (0x21) carries the data from byte 6.
		/// </summary>
		private void ReadAccelerometerCalibration()
		{
			Write(0x17, 0x00, 0x00, 0x00, 0x16, 0x00, 0x08);
			var buffer = new byte[ReportLength];
			for(var i = 0; i < 20; i++)
			{
				stream.Read(buffer, 0, buffer.Length);
				if(buffer[0] == 0x21)
				{
					accZero = new Vector3d(buffer[6], buffer[7], buffer[8]);
					accOneG = new Vector3d(buffer[10], buffer[11], buffer[12]);
					return;
				}
			}
			throw new IOException("The Wiimote didn't answer the calibration read");
		}

		/// <summary>
		/// Continuous reports of buttons, accelerometer and 16 extension bytes.
		/// </summary>
		private void SetReportingMode()
		{
			Write(0x12, 0x04, 0x35);
		}

		private void WriteRegister(int address, byte value)
		{
			var report = new byte[ReportLength];
			report[0] = 0x16;
			report[1] = 0x04;
			report[2] = (byte)(address >> 16);
			report[3] = (byte)(address >> 8);
			report[4] = (byte)address;
			report[5] = 1;
			report[6] = value;
			Write(report);
		}

		private void Write(params byte[] report)
		{
			stream.Write(report, 0, report.Length);
		}

		private void HandleLongClick(object sender, EventArgs e)
		{
			var args = new CancelEventArgs();
			ToggleStartStop?.Invoke(this, args);
			if(!args.Cancel)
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

		private static Xyz<double> ToXyz(Vector3d v)
		{
			return new Xyz<double> { X = v.X, Y = v.Y, Z = v.Z };
		}

		private readonly string devicePath;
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
		private Vector3d accZero;
		private Vector3d accOneG;
		private Vector3d? customGyroZero;
		private Quaternion rotation = Quaternion.Identity;
		private TimeSpan rotationTimeStamp;
		private BatteryLevel batteryLevel = BatteryLevel.Unknown;
		private volatile Action<Vector3d> calibrationObserver;
	}
}
