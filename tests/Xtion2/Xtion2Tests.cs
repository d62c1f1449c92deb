using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using cymeRo.Base.VideoSource;
using cymeRo.WebCam;
using cymeRo.Xtion2;
using Xunit;

namespace cymeRo.Tests.Xtion2
{
    /// <summary>
    /// The part through its provider, on the OpenNIWrapper stand-in's simulated device.
    /// </summary>
    public class Xtion2Tests
    {
        static IDepthSensor OpenSimulatedXtion2()
        {
            var enumerator = Xtion2VideoSourceProvider.Instance.TryGetEnumerator(WebCamVideoSourceProvider.Instance.TryGetEnumerator());
            return (IDepthSensor)Assert.Single(enumerator.Enumerate());
        }

        /// <summary>
        /// The webcams as the enumerator sees them when a Kinect 2 and an Xtion 2 are plugged in.
        /// </summary>
        sealed class WebCamsWithKinect2 : IWebCamVideoSourceEnumerator
        {
            public bool IsThereKinect2WebCam { get; set; } = true;
            public bool IsThereXtion2WebCam => true;
            public bool IsDisposed => false;
            public IEnumerable<IVideoSource> Enumerate() => new IVideoSource[0];
            public IVideoSource CreateAstraVideoSource(string astraDepthSensorDevicePath) => null;
            public void Dispose() { }
        }

        [Fact]
        public void ProviderEnumeratesTheSimulatedDeviceAsAnXtion2()
        {
            var provider = Xtion2VideoSourceProvider.Instance;
            Assert.Equal(ProviderAvailability.NoInstallationRequired, provider.CheckAvailability(out var message));
            Assert.Equal("ASUS Xtion 2", provider.Name);

            var source = OpenSimulatedXtion2();
            Assert.Equal(VideoSourceStatus.Ready, source.Status);
            Assert.Equal("ASUS Xtion 2", source.ModelName);
            // Two modes, each also in portrait.
            Assert.Equal(4, source.SupportedModes.Count());
            Assert.Equal(VideoResolution.QVGA, source.DefaultMode.PrimaryChannelDescriptor.Resolution);
        }

        [Theory]
        [InlineData(false, 320, 240)]
        [InlineData(true, 240, 320)]
        public void SourceStreamsFramesOfItsModeInBothOrientationsAndStops(bool portrait, int width, int height)
        {
            var source = OpenSimulatedXtion2();
            var mode = source.SupportedModes.Single(m => m.SecondaryChannelDescriptor != null && m.PrimaryChannelDescriptor.Resolution.Width == width);
            var frames = new List<(bool, int, VideoResolution, VideoFormat, long?)>();
            var enough = new CountdownEvent(6);
            EventHandler<FrameReadyArgs> Collect(bool depth) => (s, e) =>
            {
                lock (frames)
                {
                    frames.Add((depth, e.DataOrNull.Length, e.Resolution, e.Format, e.FrameNumber));
                    if (frames.Count(f => f.Item1 == depth) <= 3)
                        enough.Signal();
                }
            };
            source.PrimaryFrameReady += Collect(true);
            source.SecondaryFrameReady += Collect(false);

            Assert.True(source.Init(mode));
            // The stream's 60 by 49.5 degrees, turned with the image.
            Assert.Equal(portrait ? 49.5 : 60, source.GetHorizontalFieldOfViewInDegrees(mode.PrimaryChannelDescriptor).Value, 3);
            source.UpdateCoordinateMapping();
            var table = source.DepthToCameraSpaceTable;
            Assert.Equal((width, height), (table.Width, table.Height));
            Assert.Null(source.DepthToColorApproximation);

            Assert.True(source.StartStreaming());
            Assert.True(enough.Wait(5000));
            source.StopStreaming();
            Assert.Equal(VideoSourceStatus.Initialized, source.Status);
            source.Deinit();
            Assert.Equal(VideoSourceStatus.Ready, source.Status);

            lock (frames)
            {
                var depthSize = (width * height * 2, new VideoResolution(width, height), VideoFormat.Depth);
                var colourSize = (width * height * 4 * 3, new VideoResolution(width * 2, height * 2), VideoFormat.BitmapRgb24);
                Assert.All(frames, f => Assert.Equal(f.Item1 ? depthSize : colourSize, (f.Item2, f.Item3, f.Item4)));
                foreach (var depth in new[] { true, false })
                {
                    var numbers = frames.Where(f => f.Item1 == depth).Select(f => f.Item5.Value).ToArray();
                    Assert.Equal(numbers.OrderBy(n => n).Distinct(), numbers);
                }
            }
        }

        [Fact]
        public void ExposureIsSetOnlyInRangeAndOnlyWithoutAutoExposure()
        {
            var source = OpenSimulatedXtion2();
            var autoExposure = source.AllProperties.Single(p => p.Name == "Auto Exposure");
            var exposure = source.AllProperties.Single(p => p.Name == "Exposure");

            Assert.True(source.SetProperty(autoExposure, true));
            Assert.False(source.IsPropertyEnabled(exposure));
            Assert.True(source.SetProperty(autoExposure, false));
            Assert.True(source.IsPropertyEnabled(exposure));

            Assert.True(source.SetProperty(exposure, 6));
            Assert.False(source.SetProperty(exposure, 9));
            Assert.False(source.SetProperty(exposure, "bright"));
            Assert.Equal(6, source.GetProperty(exposure));
            Assert.Equal(false, source.GetProperty(autoExposure));
        }

        [Theory]
        [InlineData(true, "Conflicts with the connected Kinect 2. Please disconnect the Kinect 2.")]
        [InlineData(false, "Please restart the recorder to use this sensor.")]
        public void WithAKinect2TheXtion2IsListedAsAConflict(bool kinect2StillConnected, string expectedMessage)
        {
            var provider = Xtion2VideoSourceProvider.Instance;
            provider.TryGetEnumerator(WebCamVideoSourceProvider.Instance.TryGetEnumerator()).Dispose();
            var webCams = new WebCamsWithKinect2();
            using (var enumerator = provider.TryGetEnumerator(webCams))
            {
                webCams.IsThereKinect2WebCam = kinect2StillConnected;
                var source = Assert.Single(enumerator.Enumerate());
                Assert.Equal(VideoSourceStatus.Error, source.Status);
                Assert.Equal(expectedMessage, source.ErrorMessage);
                Assert.False(source.Init(source.DefaultMode));
            }
        }
    }
}
