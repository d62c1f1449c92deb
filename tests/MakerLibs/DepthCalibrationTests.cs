using System;
using System.Linq;
using Xunit;
using zalleLixDepthSensorCalibration;
using zalleLixMath;

namespace cymeRo.Tests.MakerLibs
{
    public class DepthCalibrationTests
    {
        /// <summary>
        /// A sensor whose colour camera sits beside the depth camera: a linear map plus parallax.
        /// It refuses column 25 and sends row 405 far outside the colour image, with garbage.
        /// </summary>
        private sealed class SyntheticMapper : IDepthToColorMapper
        {
            public bool Map(int depthX, int depthY, short depthInMm, out int colorX, out int colorY)
            {
                colorX = (int)Math.Round(12 + 1.9 * depthX + 0.01 * depthY + 50000.0 / depthInMm);
                colorY = (int)Math.Round(-4 + 0.02 * depthX + 1.95 * depthY);
                if (depthY == 405)
                    colorX = 100000;
                return depthX != 25;
            }
        }

        [Fact]
        public void ApproximatorRecoversLinearMapping()
        {
            var approximator = new DepthToColorApproximator(new SensorCameraInfo(512, 424), new SensorCameraInfo(1100, 900), new SyntheticMapper());

            var a = approximator.Approximate(1800, 500, 1800, 20, 5, 5);

            Assert.Equal(12, a.HorizontalOffset, 0);
            Assert.Equal(1.9, a.HorizontalXCoefficient, 3);
            Assert.Equal(0.01, a.HorizontalYCoefficient, 3);
            Assert.InRange(a.DepthCoefficient, 49900, 50100);
            Assert.Equal(-4, a.VerticalOffset, 0);
            Assert.Equal(0.02, a.VerticalXCoefficient, 3);
            Assert.Equal(1.95, a.VerticalYCoefficient, 3);
        }

        [Fact]
        public void ApproximatorFailsWhenNothingMaps()
        {
            var approximator = new DepthToColorApproximator(new SensorCameraInfo(64, 48), new SensorCameraInfo(64, 48), new SyntheticMapper());
            Assert.Throws<InvalidOperationException>(() => approximator.Approximate(1800, 500, 1800, 20, 30, 30));
        }

        [Fact]
        public void CameraSpaceTableFromFieldsOfView()
        {
            var table = new DepthToCameraSpaceTable(4, 2, 90, 60);

            Assert.Equal(8, table.AsArray.Length);
            Assert.Equal(new[] { -0.75, -0.25, 0.25, 0.75 }, table.AsArray.Take(4).Select(v => Math.Round(v.X, 12)));
            var halfTan30 = Math.Tan(Math.PI / 6) / 2;
            Assert.All(table.AsArray.Take(4), v => Assert.Equal(halfTan30, v.Y, 12));
            Assert.All(table.AsArray.Skip(4), v => Assert.Equal(-halfTan30, v.Y, 12));
        }

        [Theory]
        [InlineData(VideoRotation.None, false, 0, VideoRotation.Angle180)]
        [InlineData(VideoRotation.Angle90, true, 90, VideoRotation.Angle270)]
        [InlineData(VideoRotation.Angle180, false, 180, VideoRotation.None)]
        [InlineData(VideoRotation.Angle270, true, 270, VideoRotation.Angle90)]
        public void RotationHelpers(VideoRotation rotation, bool portrait, int degrees, VideoRotation flipped)
        {
            Assert.Equal(portrait, rotation.IsPortrait());
            Assert.Equal(portrait ? (480, 640) : (640, 480), rotation.SwapHorizontalAndVerticalIfNeeded(640, 480));
            Assert.Equal(degrees, rotation.ToDegrees());
            Assert.Equal(flipped, rotation.FlipVertically());
            Assert.Equal(rotation, CoordinatesRotators.Get(rotation).Rotation);
        }

        [Theory]
        [InlineData("Azure Kinect", SpecDepthSensorModel.Kinect4Azure)]
        [InlineData("Azure Kinect (WFOV)", SpecDepthSensorModel.Kinect4AzureWfov)]
        [InlineData("Kinect for Xbox One", SpecDepthSensorModel.Kinect2)]
        [InlineData("Kinect 2 for Windows", SpecDepthSensorModel.Kinect2)]
        [InlineData("Kinect for Windows", SpecDepthSensorModel.Kinect)]
        [InlineData("PS Eye", SpecDepthSensorModel.PsEye)]
        [InlineData("Asus Xtion Live", SpecDepthSensorModel.Xtion)]
        [InlineData(null, SpecDepthSensorModel.Kinect)]
        public void SpecModelFromModelName(string name, SpecDepthSensorModel expected)
        {
            Assert.Equal(expected, DepthSensorsSpecifity.GetSpecModel(name));
        }

        [Fact]
        public void MatcherFindsShift()
        {
            const int w = 80, h = 60;
            var image = new short[w * h];
            for (var y = 0; y < h; y++)
                for (var x = 0; x < w; x++)
                    image[y * w + x] = (short)(1000 + 300 * Math.Sin(x * 0.3) + 200 * Math.Cos(y * 0.45) + (x * y % 7) * 10);
            image[0] = 0;
            var reference = new short[w * h];
            for (var y = 0; y < h; y++)
                for (var x = 0; x < w; x++)
                    if (x - 3 >= 0 && y + 2 < h)
                        reference[y * w + x] = image[(y + 2) * w + x - 3];

            var offset = DepthImageMatcher.MatchByOffset(image, reference, w, h, new Point2d(6, 6));

            Assert.Equal(3, offset.X);
            Assert.Equal(-2, offset.Y);
        }

        [Fact]
        public void FloorDetectorFindsFloorUnderWall()
        {
            // Camera 1.2 m above the floor, pitched 15 degrees down; a wall 3 m away hides the far floor.
            const int w = 160, h = 120;
            var table = new DepthToCameraSpaceTable(w, h, 70, 60);
            var pitch = 15 * Math.PI / 180;
            var floorNormal = new Vector3d(0, Math.Cos(pitch), -Math.Sin(pitch));
            var depth = new ushort[w * h];
            var floorPixels = 0;
            for (var i = 0; i < depth.Length; i++)
            {
                var ray = new Vector3d(table.AsArray[i].X, table.AsArray[i].Y, 1);
                var floorZ = -1.2 / (ray | floorNormal);
                var z = floorZ > 0 && floorZ < 3 ? floorZ : 3;
                if (z < 3)
                    floorPixels++;
                depth[i] = (ushort)Math.Round(z * 1000);
            }

            var plane = DetectFloor(depth, table, out var count);

            Assert.Equal(0, plane.A, 3);
            Assert.Equal(floorNormal.Y, plane.B, 3);
            Assert.Equal(floorNormal.Z, plane.C, 3);
            Assert.Equal(1.2, plane.D, 2);
            // Wall pixels within the tolerance of the floor line count too.
            Assert.InRange(count, floorPixels * 0.95, floorPixels * 1.05);
        }

        [Fact]
        public void FloorDetectorFindsNoFloorInEmptyImage()
        {
            var plane = DetectFloor(new ushort[16 * 12], new DepthToCameraSpaceTable(16, 12, 60, 45), out var count);
            Assert.Equal(new Plane(), plane);
            Assert.Equal(0, count);
        }

        private static Plane DetectFloor(ushort[] depth, IDepthToCameraSpaceTable table, out int count) => FloorDetector.DetectFloor(depth, table, out count);
    }
}
