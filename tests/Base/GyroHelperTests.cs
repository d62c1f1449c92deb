using System;
using System.Runtime.Serialization;
using System.Threading;
using cymeRo.Base.GyroSource.Helpers;
using zalleLixMath;
using Xunit;

namespace cymeRo.Tests.Base
{
    public class GyroHelperTests
    {
        [Fact]
        public void MagneticCalibratorFindsTheEllipsoidOfMovingSamples()
        {
            var calibrator = new MagneticCalibrator();
            var random = new Random(3);
            // Samples taken while the device is still are not kept for the fit.
            foreach (var gyro in new[] { new Vector3d(0.1, 0, 0), new Vector3d(0, 0.5, 0) })
            {
                Assert.False(calibrator.IsReady);
                for (var i = 0; i < 1200; i++)
                {
                    var d = new Vector3d(random.NextDouble() - 0.5, random.NextDouble() - 0.5, random.NextDouble() - 0.5);
                    d /= d.Length;
                    calibrator.Update(new Point3d((int)(100 + 200 * d.X), (int)(-50 + 150 * d.Y), (int)(20 + 250 * d.Z)), gyro);
                }
            }
            Assert.True(calibrator.IsReady);

            calibrator.Done(out var zero, out var divider);

            Assert.Equal(new[] { 100.0, -50, 20 }, new[] { zero.X, zero.Y, zero.Z }, new Tolerance(3));
            Assert.Equal(new[] { 200.0, 150, 250 }, new[] { divider.X, divider.Y, divider.Z }, new Tolerance(3));

            calibrator.Reset();
            for (var i = 0; i < 200; i++)
                calibrator.Update(Point3d.Zero, new Vector3d(1, 0, 0));
            Assert.True(calibrator.MagneticDataIsZero);
            Assert.False(calibrator.IsReady);
        }

        sealed class Tolerance : System.Collections.Generic.IEqualityComparer<double>
        {
            readonly double tolerance;
            public Tolerance(double tolerance) => this.tolerance = tolerance;
            public bool Equals(double x, double y) => Math.Abs(x - y) <= tolerance;
            public int GetHashCode(double value) => 0;
        }

        [DataContract]
        struct Calibration
        {
            [DataMember] public int GyroOffset;
            [DataMember] public double[] Sensitivity;
        }

        [DataContract]
        struct OtherCalibration
        {
        }

        [Fact]
        public void CalibrationSerializerRoundTripsAndRejectsOtherData()
        {
            var serializer = new CustomCalibrationSerializer<Calibration>();
            var data = serializer.Serialize(new Calibration { GyroOffset = -12, Sensitivity = new[] { 1.5, 2.5 } });

            var back = serializer.Deserialize(data);

            Assert.Equal(-12, back.GyroOffset);
            Assert.Equal(new[] { 1.5, 2.5 }, back.Sensitivity);
            Assert.Throws<SerializationException>(() => serializer.Deserialize(new CustomCalibrationSerializer<OtherCalibration>().Serialize(new OtherCalibration())));
        }

        [Fact]
        public void LongClickNeedsAPressHeldForTwoSecondsAfterARelease()
        {
            var tracker = new ButtonStateTracker();
            var clicks = 0;
            var clicked = new ManualResetEventSlim();
            tracker.LongClick += (sender, e) => { Interlocked.Increment(ref clicks); clicked.Set(); };

            // Down from the first sample: not a press that started here.
            tracker.UpdateState(true, TimeSpan.FromSeconds(0));
            tracker.UpdateState(true, TimeSpan.FromSeconds(3));
            tracker.UpdateState(false, TimeSpan.FromSeconds(4));
            tracker.UpdateState(true, TimeSpan.FromSeconds(5));
            tracker.UpdateState(true, TimeSpan.FromSeconds(6.5));
            Assert.False(clicked.Wait(50));

            tracker.UpdateState(true, TimeSpan.FromSeconds(7));
            tracker.UpdateState(true, TimeSpan.FromSeconds(10));
            Assert.True(clicked.Wait(5000));
            Thread.Sleep(50);
            Assert.Equal(1, clicks);
        }
    }
}
