using System;
using System.Reflection;
using System.Threading;
using cymeRo.JoyCon;
using cymeRo.JoyCon.Internals;
using cymeRo.PsMove.Internals;
using cymeRo.WiiMotionPlus;
using zalleLixMath;
using Xunit;

namespace cymeRo.Tests.Gyro
{
    /// <summary>
    /// The parts' own decoders fed with reports of the controllers' shape, built here.
    /// </summary>
    public class GyroDecoderTests
    {
        static void Put16(byte[] buffer, int offset, int value)
        {
            buffer[offset] = (byte)value;
            buffer[offset + 1] = (byte)(value >> 8);
        }

        static void AssertVector(double x, double y, double z, Vector3d actual, int precision = 9)
        {
            Assert.Equal(x, actual.X, precision);
            Assert.Equal(y, actual.Y, precision);
            Assert.Equal(z, actual.Z, precision);
        }

        /// <summary>
        /// A 0x30 report through JoyConDevice (its calibration and report handling are private, as
        /// Attach and the polling thread call them): calibration data that fails IsValid counts as
        /// a zero origin and the plain range factor.
        /// </summary>
        [Theory]
        [InlineData(10, -20, 5, true)]
        [InlineData(-1, -1, -1, false)]
        [InlineData(5, 200, 0, false)]
        public void JoyConImuReportGivesCalibratedSamples(int ox, int oy, int oz, bool valid)
        {
            var device = new JoyConDevice("no device");
            var calibration = new CalibrationData
            {
                GyroOrigin = new Point3d(ox, oy, oz),
                GyroCoeff = new Point3d(13371 / 2),
            };
            typeof(JoyConDevice).GetMethod("ApplyCalibrationData", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(device, new object[] { calibration });

            var report = new byte[Protocol.STANDARD_REPORT_LENGTH];
            report[0] = 0x30;
            report[2] = 0x90; // battery full, charging
            report[3] = 0x80; // ZR
            report[5] = 0x80; // ZL
            for (var sample = 0; sample < 3; sample++)
            {
                var offset = 13 + 12 * sample;
                Put16(report, offset, 4096);
                Put16(report, offset + 2, -4096);
                Put16(report, offset + 4, 100 * sample);
                Put16(report, offset + 6, 1000);
                Put16(report, offset + 8, -1000);
                Put16(report, offset + 10, 0);
            }

            ReportEventArgs arrived = null;
            var done = new ManualResetEvent(false);
            device.ReportArrived += (s, e) => { arrived = e; done.Set(); };
            var timeStamp = TimeSpan.FromSeconds(10);
            typeof(JoyConDevice).GetMethod("HandleStateReport", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(device, new object[] { report, report.Length, timeStamp });
            Assert.True(done.WaitOne(5000));

            var r = arrived.Report;
            Assert.Equal(BatteryStatus.Full | BatteryStatus.Charging, r.BatteryStatus);
            Assert.Equal(Buttons.ZR | Buttons.ZL, r.Buttons);
            Assert.Equal(timeStamp - TimeSpan.FromMilliseconds(10), r.AccGyroData1.TimeStamp);
            Assert.Equal(timeStamp, r.TimeStamp);
            AssertVector(4096 * 24.4e-5, -4096 * 24.4e-5, 200 * 24.4e-5, r.AccGyroData3.Acc);
            // A coefficient of about half 13371 doubles the 2000 dps range factor.
            var toRads = (valid ? 13371.0 / (13371 / 2) : 1) * 0.0012217304763960308;
            var origin = valid ? new Vector3d(ox, oy, oz) : Vector3d.Zero;
            AssertVector((1000 - origin.X) * toRads, (-1000 - origin.Y) * toRads, -origin.Z * toRads, r.AccGyroData3.Gyro);

            device.ApplyManualCalibration(new Vector3d(1000, -1000, 0));
            done.Reset();
            typeof(JoyConDevice).GetMethod("HandleStateReport", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(device, new object[] { report, report.Length, timeStamp });
            Assert.True(done.WaitOne(5000));
            AssertVector(0, 0, 0, arrived.Report.AccGyroData1.Gyro);
        }

        [Fact]
        public void JoyConShortOrOtherReportsAreIgnored()
        {
            var device = new JoyConDevice("no device");
            var arrived = new ManualResetEvent(false);
            device.ReportArrived += (s, e) => arrived.Set();
            var handle = typeof(JoyConDevice).GetMethod("HandleStateReport", BindingFlags.NonPublic | BindingFlags.Instance);
            var report = new byte[Protocol.STANDARD_REPORT_LENGTH];
            report[0] = 0x31;
            handle.Invoke(device, new object[] { report, report.Length, TimeSpan.Zero });
            report[0] = 0x30;
            handle.Invoke(device, new object[] { report, report.Length - 1, TimeSpan.Zero });
            Assert.False(arrived.WaitOne(200));
        }

        [Fact]
        public void PsMoveStateReportDecodesButtonsBatterySamplesAndMagnetometer()
        {
            var report = new byte[Zcm1ProtocolImpl.ReportLength];
            report[0] = 0x01;
            report[4] = 0x40; // Move button
            report[5] = 200;
            report[11] = 0x12;
            report[43] = 0x34;
            report[12] = 0x05;
            Put16(report, 13, 0x8000 + 100);
            Put16(report, 15, 0x8000 - 200);
            Put16(report, 17, 0x8000 + 4000);
            Put16(report, 31, 0x8000 + 7);
            Put16(report, 33, 0x8000 - 8);
            Put16(report, 35, 0x8000 + 9);
            // Magnetometer x = -1 (0xFFF), y = 0x123, z = -2048 (0x800).
            report[38] = 0x0F;
            report[39] = 0xFF;
            report[40] = 0x12;
            report[41] = 0x38;
            report[42] = 0x00;

            var state = new PsMoveState();
            Assert.True(new Zcm1ProtocolImpl().DecodeStateTo(report, ref state));

            Assert.Equal(Zcm1ProtocolImpl.ButtonMove, state.Buttons);
            Assert.Equal(200, state.Trigger);
            Assert.Equal(5, state.Battery);
            Assert.Equal(0x1234, state.TimeStamp);
            Assert.Equal(new Point3d(100, -200, 4000), state.Accel1);
            Assert.Equal(new Point3d(7, -8, 9), state.Gyro2);
            Assert.Equal(new Point3d(-1, 0x123, -2048), state.Magnetometer);

            report[0] = 0x10;
            Assert.False(new Zcm1ProtocolImpl().DecodeStateTo(report, ref state));
        }

        [Fact]
        public void PsMoveCalibrationGivesAccelerometerZeroAndScalesAndGyroScales()
        {
            var blob = new byte[49 + 2 * 47];
            // Six orientations; every axis reads +1 g once and -1 g once.
            var orientations = new[,] { { 4100, 10, 20 }, { -4000, 10, 20 }, { 50, 4150, 20 }, { 50, -3950, 20 }, { 50, 100, 4200 }, { 50, 100, -3900 } };
            for (var o = 0; o < 6; o++)
                for (var axis = 0; axis < 3; axis++)
                    Put16(blob, 0x04 + 6 * o + 2 * axis, 0x8000 + orientations[o, axis]);
            // Gyroscope bias (x, y, z at 0x2A), then readings at 80 rpm about x (0x46), y (0x50) and z (0x5A).
            Put16(blob, 0x2A, 0x8000 + 10);
            Put16(blob, 0x2C, 0x8000 - 20);
            Put16(blob, 0x2E, 0x8000 + 30);
            Put16(blob, 0x46, 0x8000 + 5010);
            Put16(blob, 0x50, 0x8000 + 3980);
            Put16(blob, 0x5A, 0x8000 - 2970);

            var calibration = new PsMoveCalibration();
            new Zcm1ProtocolImpl().DecodeCalibrationTo(blob, ref calibration);

            AssertVector(50, 100, 150, calibration.AccZero);
            AssertVector(2.0 / 8100, 2.0 / 8100, 2.0 / 8100, calibration.AccScale);
            var rad80 = 2 * Math.PI * 80 / 60;
            AssertVector(rad80 / 5000, rad80 / 4000, -rad80 / 3000, calibration.GyroScale);
        }

        [Fact]
        public void WiiMotionPlusReportGivesRatesInSlowAndFastModeAndTheAccelerometerInG()
        {
            var report = new byte[WiiGyroSource.ReportLength];
            report[0] = 0x35;
            report[3] = 0x80 + 25;
            report[4] = 0x80;
            report[5] = 0x80 - 25;
            // yaw 8192 + 40 (slow), roll 8192 - 100 (fast), pitch 0x3FFF (slow); MotionPlus data marker.
            int yaw = 8232, roll = 8092, pitch = 0x3FFF;
            report[6] = (byte)yaw;
            report[7] = (byte)roll;
            report[8] = (byte)pitch;
            report[9] = (byte)((yaw >> 6) & 0xFC | 0x02 | 0x01);
            report[10] = (byte)((roll >> 6) & 0xFC | 0x01);
            report[11] = (byte)((pitch >> 6) & 0xFC | 0x02);

            Assert.True(WiiGyroSource.TryDecodeMotionPlus(report, out var raw, out var scale));
            AssertVector(0x3FFF, 8092, 8232, raw);
            var slow = Math.PI / 180 / 20;
            AssertVector(slow, slow * 2000 / 440, slow, scale);
            AssertVector(1, 0, -1, WiiGyroSource.DecodeAccelerometer(report, new Vector3d(0x80), new Vector3d(0x80 + 25)));

            // Extension data of another kind (no marker bit) is no MotionPlus data.
            report[11] &= 0xFC;
            Assert.False(WiiGyroSource.TryDecodeMotionPlus(report, out raw, out scale));
        }
    }
}
