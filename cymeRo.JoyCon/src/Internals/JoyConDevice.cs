/*
 * Drives one controller over a HID stream. Attach opens the device, sends the setup subcommands,
 * reads calibration from SPI flash and turns it into offset and scale vectors. StartPolling then
 * runs a background thread that reads input reports, decodes battery, buttons and three IMU
 * samples from each, and raises ReportArrived. Subcommand and rumble writes share syncCommand and
 * a 4-bit serial counter. The calibration vectors are guarded by syncCalibration because the
 * polling thread reads them while ApplyManualCalibration can replace the gyro offset. Attach must
 * run before any command or polling, since it creates the stream. Read errors end polling through
 * StateReadingHalted.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

using cytaRia;
using cymeRo.Base.GyroSource;
using zalleLixMath;
using cymeRo.Base.GyroSource.Helpers;
using cymeRo.BluetoothAndHid;

namespace cymeRo.JoyCon.Internals
{
    internal class JoyConDevice: IDisposable
    {
        private readonly HidDevice hidDevice;

        /// <summary>
        /// Created by Attach; every command, rumble packet and poll goes through it.
        /// </summary>
        private Stream hidDeviceStream;

        /// <summary>
        /// Accelerometer zero point in raw counts, subtracted before scaling.
        /// </summary>
        private Vector3d accRawOffset;

        /// <summary>
        /// Accelerometer g per raw count on each axis.
        /// </summary>
        private Vector3d accRawToG;

        /// <summary>
        /// Gyro zero point in raw counts; ApplyManualCalibration can replace it while polling runs.
        /// </summary>
        private Vector3d gyroRawOffset;

        /// <summary>
        /// Gyro rad/s per raw count on each axis, including the per-axis coefficient correction.
        /// </summary>
        private Vector3d gyroRawToRadsPerSecond;

        /// <summary>
        /// Serial written into byte 1 of every outgoing packet; it cycles 0..15.
        /// </summary>
        private byte commandSerial;

        private Thread pollingThread;

        /// <summary>
        /// Signalled to make the polling loop exit; it is reset before each start.
        /// </summary>
        private readonly ManualResetEvent stopPolling = new ManualResetEvent(false);

        private readonly object syncCalibration = new object();

        private readonly object syncCommand = new object();

        /// <summary>
        /// Reference coefficient. Dividing it by the stored per-axis coefficient gives the gyro
        /// correction multiplier: a stored 13371 gives 1.0, and 13000 gives about 1.029.
        /// </summary>
        private static readonly Vector3d DEFAULT_GYRO_COEFF = new Vector3d(13371.0);

        /// <summary>
        /// Sent to the device in Attach and also used for scaling, so a change here alters both
        /// what the device measures and how counts are converted.
        /// </summary>
        private static readonly Protocol.ImuSettings IMU_SETTINGS = new Protocol.ImuSettings
        {
            GyroRange = Protocol.GyroRange.Default,
            AccRange = Protocol.AccRange.Default,
            GyroRate = Protocol.GyroRate.Default,
            AccFilterBandwidth = Protocol.AccFilterBandwidth.Default,
        };

        /// <summary>
        /// Spacing assumed between the three IMU samples in one report; it back-dates the first
        /// two.
        /// </summary>
        private static readonly TimeSpan ACC_GYRO_TIMESPAN_DIFF = TimeSpan.FromMilliseconds(5.0);

        public JoyConDevice(string devicePath)
        {
            hidDevice = new HidDevice(devicePath);
        }

        /// <summary>
        /// Polling is stopped first so the thread is no longer reading when the stream is closed.
        /// </summary>
        public void Dispose()
        {
            StopPolling();
            Detach();
        }

        /// <summary>
        /// The order matters. The stream must exist before any subcommand. The IMU is enabled and
        /// its ranges are set before calibration is applied, so the scale factors match what the
        /// device sends. Returns the calibration actually read, user or factory.
        /// </summary>
        public CalibrationData Attach()
        {
            hidDevice.Open();
            hidDeviceStream = hidDevice.CreateStream(Protocol.COMMAND_LENGTH);

            // Standard mode makes the device send 0x30 reports, the only ones HandleStateReport
            // decodes.
            SetInputMode(Protocol.InputMode.Standard);
            SwitchImu(true);
            SetImuSettings(IMU_SETTINGS);
            var calibrationData = ReadCalibrationData();
            Trace.WriteLine("Factory calibration");
            Trace.WriteLine(calibrationData);
            ApplyCalibrationData(calibrationData);
            SwitchVibration(false);

            SetLed(Protocol.Leds.Led1);

            return calibrationData;
        }

        /// <summary>
        /// The ?. lets this run when Attach never created a stream.
        /// </summary>
        public void Detach()
        {
            hidDeviceStream?.Close();
            hidDevice.Dispose();
        }

        private void SetInputMode(Protocol.InputMode mode)
        {
            ExecCommand(Protocol.Command.SetInputMode, (byte) mode);
        }

        private void SetLed(Protocol.Leds leds)
        {
            ExecCommand(Protocol.Command.SetLed, (byte) leds);
        }

        private void SwitchImu(bool enable)
        {
            ExecCommand(Protocol.Command.SwitchImu, (byte) (enable ? 0x01 : 0x00));
        }

        /// <summary>
        /// Payload is four bytes in the field order of ImuSettings.
        /// </summary>
        private void SetImuSettings(Protocol.ImuSettings settings)
        {
            var data = new[] {(byte) settings.GyroRange, (byte) settings.AccRange, (byte) settings.GyroRate, (byte) settings.AccFilterBandwidth};
            ExecCommand(Protocol.Command.SetImuSettings, data);
        }

        private void SwitchVibration(bool enable)
        {
            ExecCommand(Protocol.Command.SwitchVibration, (byte) (enable ? 0x01 : 0x00));
        }

        /// <summary>
        /// Reads the user block first. If its gyro origin fails IsValid, the four origin and
        /// coefficient fields are replaced with factory values. AccHorizontalOffset is always read
        /// from its single address. The factory values are not rechecked here; ApplyCalibrationData
        /// checks them again.
        /// </summary>
        private CalibrationData ReadCalibrationData()
        {
            var calibrationData = new CalibrationData()
            {
                AccHorizontalOffset = ReadSpiToPoint3d(Protocol.Spi.AddressAccHorizontalOffset),
                AccOrigin = ReadSpiToPoint3d(Protocol.Spi.AddressUserAccOrigin),
                AccCoeff = ReadSpiToPoint3d(Protocol.Spi.AddressUserAccRangeCoeff),
                GyroOrigin = ReadSpiToPoint3d(Protocol.Spi.AddressUserGyroOrigin),
                GyroCoeff = ReadSpiToPoint3d(Protocol.Spi.AddressUserGyroRangeCoeff),
            };

            if (!calibrationData.IsValid)
            {
                calibrationData.AccOrigin = ReadSpiToPoint3d(Protocol.Spi.AddressFactoryAccOrigin);
                calibrationData.AccCoeff = ReadSpiToPoint3d(Protocol.Spi.AddressFactoryAccRangeCoeff);
                calibrationData.GyroOrigin = ReadSpiToPoint3d(Protocol.Spi.AddressFactoryGyroOrigin);
                calibrationData.GyroCoeff = ReadSpiToPoint3d(Protocol.Spi.AddressFactoryGyroRangeCoeff);
            }

            return calibrationData;
        }

        /// <summary>
        /// Reads LengthAccGyro (10) bytes but decodes only the first six, as X, Y and Z 16-bit
        /// values in machine byte order.
        /// </summary>
        private Point3d ReadSpiToPoint3d(int address)
        {
            var res = ReadSpi(address, Protocol.Spi.LengthAccGyro);

            var shorts = new short[3];
            Buffer.BlockCopy(res, 0, shorts, 0, shorts.Length * sizeof (short));

            return new Point3d(shorts[0], shorts[1], shorts[2]);
        }

        /// <summary>
        /// Payload is the 4-byte address in machine byte order followed by the length byte; on
        /// little-endian, 0x6020 with length 10 becomes 20 60 00 00 0A. The reply echoes the
        /// address at offset 15, and the data follows the echoed address and length, at offset 20.
        /// </summary>
        private byte[] ReadSpi(int address, byte length)
        {
            var buf = new[] {address};

            var cmdBuffer = new byte[sizeof (int) + 1];
            Buffer.BlockCopy(buf, 0, cmdBuffer, 0, sizeof (int));
            cmdBuffer[sizeof (int)] = length;

            byte[] commandResult = null;
            // The reply read may belong to another report, so the request is repeated up to 100
            // times until the echoed address matches. If none matches, the last reply is used.
            for (var i = 0; i < 100; ++i)
            {
                commandResult = ExecCommand(Protocol.Command.ReadSpiFlash, cmdBuffer);
                if (cmdBuffer.Take(sizeof (int)).SequenceEqual(commandResult.Skip(15).Take(sizeof (int))))
                    break;
            }

            var result = new byte[length];
            Array.Copy(commandResult, 15 + sizeof (int) + 1, result, 0, result.Length);

            return result;
        }

        /// <summary>
        /// When valid, the offsets come from the origins and the gyro scale is multiplied per axis
        /// by DEFAULT_GYRO_COEFF / GyroCoeff. When invalid, the offsets are zero and the plain
        /// range factors apply. In both cases the accelerometer scale comes only from the range
        /// setting.
        /// </summary>
        private void ApplyCalibrationData(CalibrationData data)
        {
            lock (syncCalibration)
            {
                if (data.IsValid)
                {
                    accRawOffset = data.AccOrigin;
                    accRawToG = new Vector3d(IMU_SETTINGS.AccRange.GetRawToG());

                    gyroRawOffset = data.GyroOrigin;
                    // For example, a GyroCoeff X of 13371 gives 1.0, so X uses the plain Dps2000
                    // factor.
                    var mul = DEFAULT_GYRO_COEFF / data.GyroCoeff;
                    gyroRawToRadsPerSecond = mul * IMU_SETTINGS.GyroRange.GetRawToRadsPerSecond();
                }
                else
                {
                    accRawOffset = Vector3d.Zero;
                    accRawToG = new Vector3d(IMU_SETTINGS.AccRange.GetRawToG());

                    gyroRawOffset = Vector3d.Zero;
                    gyroRawToRadsPerSecond = new Vector3d(IMU_SETTINGS.GyroRange.GetRawToRadsPerSecond());
                }
            }
        }

        /// <summary>
        /// Replaces only the gyro offset, in raw counts; the next decoded report uses it.
        /// </summary>
        public void ApplyManualCalibration(Vector3d gyroRawOffset)
        {
            lock (syncCalibration)
            {
                this.gyroRawOffset = gyroRawOffset;
            }
        }

        /// <summary>
        /// Single-byte payload; the reply is discarded.
        /// </summary>
        private void ExecCommand(Protocol.Command command, byte data)
        {
            var buffer = new[] {data};
            ExecCommand(command, buffer);
        }

        /// <summary>
        /// Builds a COMMAND_LENGTH packet: byte 0 is 0x01, byte 1 the serial, bytes 2–9 neutral
        /// rumble, byte 10 the subcommand id, and byte 11 onward the payload. bufferLength defaults
        /// to the whole buffer, and a payload over 38 bytes makes Array.Copy throw. Returns
        /// whatever report the next read yields.
        /// </summary>
        private byte[] ExecCommand(Protocol.Command command, byte[] buffer, int bufferLength = -1)
        {
            if (bufferLength < 0)
                bufferLength = buffer.Length;

            var commandBuffer = new byte[Protocol.COMMAND_LENGTH];

            var readBuffer = new byte[Protocol.MAX_REPORT_LENGTH];

            commandBuffer[0] = 0x01;
            Array.Copy(Protocol.RUMBLE_OFF, 0, commandBuffer, 2, Protocol.RUMBLE_OFF.Length);

            commandBuffer[10] = (byte) command;
            Array.Copy(buffer, 0, commandBuffer, 11, bufferLength);

            // Serial increment, write and blocking read form one critical section, so two callers
            // cannot interleave packets.
            lock (syncCommand)
            {
                commandBuffer[1] = commandSerial;
                // Wraps from 15 to 0.
                commandSerial = (byte) ((commandSerial + 1) % 0x10);
                hidDeviceStream.Write(commandBuffer, 0, commandBuffer.Length);
                hidDeviceStream.Flush();
                hidDeviceStream.Read(readBuffer, 0, readBuffer.Length);
                return readBuffer;
            }
        }

        /// <summary>
        /// Enables vibration first, then sends a single rumble packet with the chosen pattern.
        /// </summary>
        public void StartRumble(bool highFrequency)
        {
            SwitchVibration(true);
            SendRumble(highFrequency ? Protocol.RUMBLE_ON_HIGH : Protocol.RUMBLE_ON_LOW);
        }

        /// <summary>
        /// Only disables vibration. Later subcommand packets still carry RUMBLE_OFF in bytes 2–9.
        /// </summary>
        public void StopRumble()
        {
            SwitchVibration(false);
        }

        /// <summary>
        /// Rumble-only packet with id 0x10 and no subcommand. It shares the lock and serial counter
        /// with ExecCommand, but no reply is read.
        /// </summary>
        private void SendRumble(byte[] rumbleData)
        {
            // http://www.switchbrew.org/index.php?title=Joy-Con_notes#Subcommands
            // 0	10		rumble	subcommand (1-based with command packages)
            // 1	0-F		serial number
            // 2-9	00 01 <freqlow> <amplow> 00 01 <freqhigh> <amphigh>	rumble data
            var buffer = new byte[Protocol.COMMAND_LENGTH];
            buffer[0] = 0x10;

            // The 8-byte pattern fills bytes 2–9.
            Buffer.BlockCopy(rumbleData, 0, buffer, 0x02, rumbleData.Length);

            lock (syncCommand)
            {
                buffer[1] = commandSerial;
                commandSerial = (byte) ((commandSerial + 1) % 0x10);
                hidDeviceStream.Write(buffer, 0, buffer.Length);
                hidDeviceStream.Flush();
            }
        }

        /// <summary>
        /// Throws if a thread already exists. StopPolling clears the thread, so polling can be
        /// started again. A background thread does not keep the process alive.
        /// </summary>
        public void StartPolling()
        {
            if (pollingThread != null)
                throw new InvalidOperationException("Already polling");

            pollingThread = new Thread(PollReports)
            {
                Name = "JoyCon:PollReports",
                IsBackground = true,
            };

            stopPolling.Reset();
            pollingThread.Start();
        }

        /// <summary>
        /// Blocks until the loop sees the event and exits, without waiting for another report.
        /// </summary>
        public void StopPolling()
        {
            if (pollingThread != null)
            {
                stopPolling.Set();
                pollingThread.Join();
                pollingThread = null;
            }
        }

        public event EventHandler<ReportEventArgs> ReportArrived;

        public event EventHandler<StateReadingHaltedEventArgs> StateReadingHalted; 

        /// <summary>
        /// Each pass starts an async read and waits on both the stop event and the read. Only index
        /// 1, a completed read, is decoded. Timestamps are the UTC time at start plus stopwatch
        /// elapsed time, so they keep increasing even if the system clock changes. Any exception
        /// ends the thread and is passed to StateReadingHalted instead of propagating.
        /// </summary>
        private void PollReports(object param)
        {
            try
            {
                var buffer = new byte[Protocol.MAX_REPORT_LENGTH];

                var baseTimeSpan = TimeSpan.FromTicks(DateTime.UtcNow.Ticks);
                var stopwatch = Stopwatch.StartNew();

                do
                {
                    var asyncResult = hidDeviceStream.BeginRead(buffer, 0, buffer.Length, null, null);
                    var waitHandleIndex = WaitHandle.WaitAny(new WaitHandle[]{stopPolling, asyncResult.AsyncWaitHandle});
                    if (waitHandleIndex == 1) // AsyncWaitHandle, NOT stopPolling
                    {
                        var bytesRead = hidDeviceStream.EndRead(asyncResult);
                        HandleStateReport(buffer, bytesRead, baseTimeSpan + stopwatch.Elapsed);
                    }
                } while (!stopPolling.WaitOne(0));
            }
            catch (Exception hue)
            {
                StateReadingHalted?.Invoke(this, new StateReadingHaltedEventArgs(hue));
            }
        }

        /// <summary>
        /// Short reports and any id other than 0x30 are skipped. Battery is the high nibble of byte
        /// 2, and buttons are bytes 3–5 joined little-endian. The three 12-byte IMU samples start
        /// at 13, 25 and 37. The newest sample gets the read time and the earlier ones are placed 5
        /// and 10 ms before it, so read time T gives T−10, T−5 and T ms.
        /// </summary>
        private void HandleStateReport(byte[] buffer, int length, TimeSpan timeStamp)
        {
            if (length < Protocol.STANDARD_REPORT_LENGTH || buffer[0] != 0x30) // ignore nfc/ir reports
                return;

            var report = new StandardReport();

            report.BatteryStatus = (BatteryStatus)(byte) (buffer[2] >> 4);
            report.Buttons = (Buttons)(buffer[3] | (buffer[4] << 8) | (buffer[5] << 16));

            // One lock around all three samples, so they share the same offsets and scales even if
            // ApplyManualCalibration runs concurrently.
            lock (syncCalibration)
            {
                report.AccGyroData1 = ReadAccGyroData(buffer, 13);
                report.AccGyroData2 = ReadAccGyroData(buffer, 25);
                report.AccGyroData3 = ReadAccGyroData(buffer, 37);
            }

            report.AccGyroData3.TimeStamp = timeStamp;
            report.AccGyroData2.TimeStamp = report.AccGyroData3.TimeStamp - ACC_GYRO_TIMESPAN_DIFF;
            report.AccGyroData1.TimeStamp = report.AccGyroData2.TimeStamp - ACC_GYRO_TIMESPAN_DIFF;

            // RawData is a copy of the polling buffer, so the next read does not overwrite it.
            var args = new ReportEventArgs(report, (byte[]) buffer.Clone());
            DelegateHelper.RaiseEventAsync(this, ReportArrived, args);
        }

        /// <summary>
        /// Reads six 16-bit values in machine byte order, accelerometer X, Y, Z then gyro X, Y, Z.
        /// Each offset-corrected raw point is combined with its scale vector by the Vector3d ^
        /// operator.
        /// </summary>
        private AccGyroData ReadAccGyroData(byte[] buffer, int offset)
        {
            var values = new short[3 * 2];
            Buffer.BlockCopy(buffer, offset, values, 0, values.Length * sizeof (short));

            var data = new AccGyroData()
            {
                AccRaw = new Point3d(values[0], values[1], values[2]),
                GyroRaw = new Point3d(values[3], values[4], values[5]),
            };

            data.Acc = (data.AccRaw - accRawOffset) ^ accRawToG;
            data.Gyro = (data.GyroRaw - gyroRawOffset) ^ gyroRawToRadsPerSecond;

            return data;
        }
    }
}
