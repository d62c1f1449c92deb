using System;
using System.Collections.Generic;
using System.Net;
using System.Reflection;
using cymeRo.Base.GyroSource;
using cymeRo.Base.GyroSource.Helpers;
using cymeRo.BluetoothAndHid;
using cymeRo.JoyCon;
using cymeRo.JoyCon.Internals;
using cymeRo.WiiMotionPlus;
using zalleLixMath;
using Xunit;

namespace cymeRo.Tests.Gyro
{
    public class GyroSourceTests
    {
        /// <summary>
        /// One second of reports turning the remote at 90 degrees a second about its vertical
        /// axis, through the source's report handling (the reading thread calls it): the recorded
        /// rotation is a quarter turn about the studio's vertical axis, and every report goes out
        /// as a raw package.
        /// </summary>
        [Fact]
        public void WiiSourceTurnsReportsIntoTheRotationAndRawPackagesItRecords()
        {
            var source = new WiiGyroSource("no device");
            typeof(WiiGyroSource).GetField("accZero", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(source, new Vector3d(0x80));
            typeof(WiiGyroSource).GetField("accOneG", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(source, new Vector3d(0x80 + 25));
            var packages = new List<RawGyroDataPackageEventArgs>();
            source.RawGyroDataPackageReceived += (s, e) => packages.Add(e);
            var handle = typeof(WiiGyroSource).GetMethod("HandleReport", BindingFlags.NonPublic | BindingFlags.Instance);

            var report = new byte[WiiGyroSource.ReportLength];
            report[0] = 0x35;
            report[3] = report[4] = 0x80;
            report[5] = 0x80 + 25;
            int yaw = 8192 + 20 * 90, still = 8192;
            report[6] = (byte)yaw;
            report[7] = report[8] = (byte)still;
            report[9] = (byte)((yaw >> 6) & 0xFC | 0x03);
            report[10] = (byte)((still >> 6) & 0xFC | 0x03);
            report[11] = (byte)((still >> 6) & 0xFC | 0x02);
            for (var i = 0; i <= 100; i++)
                handle.Invoke(source, new object[] { report, TimeSpan.FromMilliseconds(10 * i) });

            source.GetCurrentRotationAndItsTimeStamp(out var rotation, out var timeStamp);
            Assert.Equal(TimeSpan.FromSeconds(1), timeStamp);
            Assert.Equal(Math.Sqrt(0.5), rotation.W, 3);
            Assert.Equal(0, rotation.X, 3);
            Assert.Equal(Math.Sqrt(0.5), rotation.Y, 3);
            Assert.Equal(0, rotation.Z, 3);
            Assert.Equal(101, packages.Count);
            Assert.Equal(report, packages[100].Data);
            Assert.NotSame(packages[99].Data, packages[100].Data);
        }

        [Fact]
        public void MadgwickFilterStartsOnTheSecondSampleSkipsOlderOnesAndLevelsByGravity()
        {
            var filter = new MadgwickImuFilter(beta: 0.5);
            var still = new Xyz<double>();
            var gravityAlongX = new Xyz<double> { X = 1 };

            Assert.False(filter.Update(TimeSpan.FromSeconds(1), gravityAlongX, still));
            Assert.False(filter.Update(TimeSpan.FromSeconds(1), gravityAlongX, still));
            for (var i = 1; i <= 1000; i++)
                Assert.True(filter.Update(TimeSpan.FromSeconds(1 + i * 0.01), gravityAlongX, still));

            // Gravity measured along X instead of Z: the estimate tilts a quarter turn about Y.
            var q = filter.CurrentRotation;
            Assert.Equal(Math.Sqrt(0.5), Math.Abs(q.W), 2);
            Assert.Equal(Math.Sqrt(0.5), Math.Abs(q.Y), 2);
            Assert.False(filter.Update(TimeSpan.FromSeconds(5), gravityAlongX, still));
        }

        /// <summary>
        /// The program stores a source's calibration in its settings and gives it back on the next
        /// start; an empty array means none.
        /// </summary>
        [Fact]
        public void JoyConCustomCalibrationRoundTripsThroughTheSettingsBytes()
        {
            var stored = new CustomCalibrationSerializer<CalibrationData>().Serialize(new CalibrationData { GyroOrigin = new Point3d(12, -7, 3) });
            var source = new JoyConGyroSource("no device", true);
            Assert.False(source.IsCalibrated);
            Assert.Empty(source.CalibrationData);

            source.CalibrationData = stored;

            Assert.True(source.IsCalibrated);
            Assert.Equal(new Point3d(12, -7, 3), new CustomCalibrationSerializer<CalibrationData>().Deserialize(source.CalibrationData).GyroOrigin);
            Assert.Contains("GyroOrigin: (12, -7, 3)", source.CalibrationInformation);

            source.CalibrationData = new byte[0];
            Assert.False(source.IsCalibrated);
        }

        [Fact]
        public void BluetoothEndPointSerializesToTheSocketAddressLayoutAndBack()
        {
            var address = new BluetoothAddress(0x001F32ABCDEFUL);
            var endPoint = new BluetoothEndPoint(address, BluetoothService.HumanInterfaceDevice);

            var socketAddress = endPoint.Serialize();
            var back = (BluetoothEndPoint)endPoint.Create(socketAddress);

            Assert.Equal(30, socketAddress.Size);
            Assert.Equal("00:1F:32:AB:CD:EF", back.Address.ToString());
            Assert.Equal(address, back.Address);
            Assert.Equal(BluetoothService.HumanInterfaceDevice.Guid, back.Service);
        }
    }
}
