using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using cymeRo.Base;
using cymeRo.Base.VideoSource;
using cymeRo.KinectSdk;
using Microsoft.Kinect;
using Microsoft.Win32;
using Xunit;

namespace cymeRo.Tests.Kinect
{
    /// <summary>
    /// cymeRo.KinectSdk (Kinect v1) through its provider, on the stand-in SDK's simulated sensor. Apart from the provider's and
    /// the models' names, its resource strings are their own names.
    /// </summary>
    [Collection("Kinect")]
    public class KinectSdkTests
    {
        /// <summary>
        /// Marks a Kinect SDK version installed the way its setup does (Mono keeps the registry in files) until
        /// disposed.
        /// </summary>
        internal static IDisposable SdkInstalled(string versionKey)
        {
            string path = @"SOFTWARE\Microsoft\KinectSDK\" + versionKey;
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(path))
                key.SetValue("installed", 1);
            return new Cleanup(() => Registry.LocalMachine.DeleteSubKeyTree(path));
        }

        internal static void WaitFor(Func<bool> condition)
        {
            Assert.True(SpinWait.SpinUntil(condition, 5000));
        }

        private static IVideoSourceEnumerator OpenEnumerator()
        {
            SimulatedKinect.Connected = true;
            using (SdkInstalled("v1.8"))
                return KinectVideoSourceProvider.Instance.TryGetEnumerator();
        }

        [Fact]
        public void ProviderNeedsTheV1SdkAndEnumeratesConnectedSensorsOnly()
        {
            IVideoSourceProvider provider = KinectVideoSourceProvider.Instance;
            Assert.Equal(ProviderAvailability.NotSupportedForThisOsVersion, provider.CheckAvailability(out string message));
            Assert.Equal("NotSupportedForThisOsVersion", message);
            Assert.Null(provider.TryGetEnumerator());

            using (SdkInstalled("v1.8"))
            using (IVideoSourceEnumerator enumerator = provider.TryGetEnumerator())
            {
                Assert.Equal(ProviderAvailability.Installed, provider.CheckAvailability(out message));
                SimulatedKinect.Connected = false;
                Assert.Empty(enumerator.Enumerate());

                SimulatedKinect.Connected = true;
                IVideoSource source = Assert.Single(enumerator.Enumerate());
                Assert.Same(source, enumerator.Enumerate().Single());
                Assert.Equal("Kinect for Windows", source.ModelName);
                Assert.Equal(VideoSourceStatus.Ready, source.Status);
            }
        }

        [Fact]
        public void SourceStreamsMirroredDepthOfItsModeAndVgaBayerColour()
        {
            using (IVideoSourceEnumerator enumerator = OpenEnumerator())
            {
                IVideoSource source = enumerator.Enumerate().Single();
                VideoMode mode = source.SupportedModes.Single(m => m.PrimaryChannelDescriptor.Resolution == VideoResolution.QVGA && m.SecondaryChannelDescriptor != null);
                Assert.True(source.Init(mode));
                Assert.Equal(VideoSourceStatus.Initialized, source.Status);

                var (depth, colour, firstPixels) = StreamTillThreeDepthFramesAndAColourOne(source);

                lock (depth)
                {
                    Assert.All(depth, f => Assert.Equal((VideoResolution.QVGA, VideoFormat.Depth, 320 * 240 * 2), (f.Resolution, f.Format, f.DataLength)));
                    Assert.Equal(depth.Select(f => f.FrameNumber).OrderBy(n => n), depth.Select(f => f.FrameNumber).Distinct());
                    // Mirrored: the first pixel is the sensor's last column of the simulated gradient,
                    // 500 + (x * 4000 / width + 40 * frame) % 4000 mm.
                    Assert.Equal(depth.Select(f => 500 + (int)((319 * 4000 / 320 + 40 * f.FrameNumber.Value) % 4000)), firstPixels);
                    Assert.All(colour, f => Assert.Equal((VideoResolution.VGA, VideoFormat.BayerRggb, 640 * 480), (f.Resolution, f.Format, f.DataLength)));
                }
            }
        }

        [Fact]
        public void CameraPropertiesAreReadSetAndKeptOnTheirStepGrid()
        {
            using (IVideoSourceEnumerator enumerator = OpenEnumerator())
            {
                IVideoSource source = enumerator.Enumerate().Single();
                List<IProperty> properties = source.AllProperties.ToList();
                Assert.Equal(14, properties.Count);
                var gain = (IRangeProperty)properties.Single(p => p.Name == "PropertyGain");
                var exposure = (IRangeProperty)properties.Single(p => p.Name == "PropertyExposure");
                var tilt = properties.Single(p => p.Name == "PropertiesElevationAngle");

                // Gain follows auto gain, which is on.
                Assert.Equal(60, source.GetProperty(gain));
                Assert.False(source.IsPropertyEnabled(gain));
                Assert.True(source.SetProperty(gain.AutoModeProperty, false));
                Assert.True(source.SetProperty(gain, 65));
                WaitFor(() => Equals(65, source.GetProperty(gain)));
                Assert.True(source.IsPropertyEnabled(gain));

                // Off the step grid or out of range: refused.
                Assert.False(source.SetProperty(exposure, 333));
                Assert.False(source.SetProperty(tilt, 30));
                Assert.True(source.SetProperty(tilt, 10));
                Assert.Equal(10, source.GetProperty(tilt));

                // What the camera reports (after its own settings dialog, say) is taken down onto the grid and into
                // the range.
                ColorCameraSettings camera = KinectSensor.KinectSensors.Single().ColorStream.CameraSettings;
                camera.ExposureTime = 333;
                Assert.Equal(330, source.GetProperty(exposure));
                camera.ExposureTime = 5000;
                Assert.Equal(4000, source.GetProperty(exposure));
            }
        }

        [Fact]
        public void MappingTablesAreMirroredLikeTheFrames()
        {
            using (IVideoSourceEnumerator enumerator = OpenEnumerator())
            {
                var source = (IDepthSensor)enumerator.Enumerate().Single();
                Assert.Throws<ApplicationException>(() => source.DepthToCameraSpaceTable);
                // The table follows the depth stream's format.
                Assert.True(source.Init(source.DefaultMode));
                Assert.True(source.StartStreaming());
                source.UpdateCoordinateMapping();

                // The simulated depth camera: f = 571.26 pixels at 640x480, centre (320, 240); column 0 is the
                // sensor's column 639.
                var table = source.DepthToCameraSpaceTable;
                Assert.Equal(new[] { 640, 480 }, new[] { table.Width, table.Height });
                Assert.Equal(-319 / 571.26, table.AsArray[0].X, 3);
                Assert.Equal(240 / 571.26, table.AsArray[0].Y, 3);
                Assert.Equal(58.5, source.GetHorizontalFieldOfViewInDegrees(source.DefaultMode.PrimaryChannelDescriptor).Value, 1);
                // The colour camera's focal length is 531.15 pixels: colour x grows 531.15 / 571.26 times as fast.
                Assert.Equal(531.15 / 571.26, source.DepthToColorApproximation.HorizontalXCoefficient, 2);
            }
        }

        [Fact]
        public void RefusedModeAndUnpluggedSensorGiveTheSourceItsErrorAndMessage()
        {
            using (IVideoSourceEnumerator enumerator = OpenEnumerator())
            {
                IVideoSource source = enumerator.Enumerate().Single();

                // No SDK depth format has this size: Init takes it, the SDK refuses the stream.
                Assert.True(source.Init(new VideoMode(30, new ChannelDescriptor(VideoFormat.Depth, VideoResolution.HD1080))));
                Assert.False(source.StartStreaming());
                Assert.Equal(VideoSourceStatus.Error, source.Status);
                Assert.Contains("format", source.ErrorMessage);
                source.Deinit();
                Assert.Equal(VideoSourceStatus.Error, source.Status);

                Assert.True(source.Init(source.DefaultMode));
                SimulatedKinect.Connected = false;
                WaitFor(() => source.Status == VideoSourceStatus.Error);
                Assert.Equal("KinectStatusDisconnected", source.ErrorMessage);
                Assert.False(source.Init(source.DefaultMode));

                SimulatedKinect.Connected = true;
                WaitFor(() => source.Status == VideoSourceStatus.Ready);
            }
        }

        /// <summary>
        /// Streams an initialized source till it gave three depth frames and a colour frame, then stops and releases
        /// it: the frames, and the first pixel of each depth frame.
        /// </summary>
        internal static (List<FrameReadyArgs>, List<FrameReadyArgs>, List<int>) StreamTillThreeDepthFramesAndAColourOne(IVideoSource source)
        {
            var depth = new List<FrameReadyArgs>();
            var colour = new List<FrameReadyArgs>();
            var firstPixels = new List<int>();
            var enough = new ManualResetEventSlim();
            source.PrimaryFrameReady += (s, e) =>
            {
                lock (depth)
                {
                    depth.Add(e);
                    firstPixels.Add(BitConverter.ToUInt16(e.DataOrNull, 0));
                    if (depth.Count >= 3 && colour.Count > 0) enough.Set();
                }
            };
            source.SecondaryFrameReady += (s, e) => { lock (depth) colour.Add(e); };

            Assert.True(source.StartStreaming());
            Assert.Equal(VideoSourceStatus.Streaming, source.Status);
            Assert.True(enough.Wait(5000));
            source.StopStreaming();
            Assert.Equal(VideoSourceStatus.Initialized, source.Status);
            source.Deinit();
            // Kinect v2's Deinit closes and reopens the sensor, whose availability changes are told later on the
            // SDK's thread: one told while it was closed may turn the source to Error till the next one comes.
            WaitFor(() => source.Status == VideoSourceStatus.Ready);
            return (depth, colour, firstPixels);
        }

        private sealed class Cleanup : IDisposable
        {
            private readonly Action action;

            public Cleanup(Action action)
            {
                this.action = action;
            }

            public void Dispose() => action();
        }
    }
}
