using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using cymeRo.Astra;
using cymeRo.Base.VideoSource;
using cymeRo.WebCam;
using Xunit;

namespace cymeRo.Tests.Astra
{
    /// <summary>
    /// The part through its provider, on the OpenNIWrapper stand-in's simulated device. The DirectShow stand-in
    /// has no webcam to pair, so the device's own colour stream is used.
    /// </summary>
    public class AstraTests : IDisposable
    {
        // Mono's system folder is empty: the driver file is looked for relative to the working folder.
        static readonly string driverFile = Path.Combine(Environment.SystemDirectory, "drivers", "obdrv4.sys");

        /// <summary>
        /// No enumerator (which keeps the webcam enumerator it was made with) and no driver are left for the tests
        /// that follow.
        /// </summary>
        public void Dispose()
        {
            AstraVideoSourceProvider.Instance.TryGetEnumerator(WebCamVideoSourceProvider.Instance.TryGetEnumerator())?.Dispose();
            File.Delete(driverFile);
            var folder = new DirectoryInfo(Path.GetDirectoryName(driverFile));
            if (folder.Exists && !folder.EnumerateFileSystemInfos().Any())
                folder.Delete();
        }

        static void InstallDriver(string fileWithVersion)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(driverFile));
            File.Copy(fileWithVersion, driverFile, true);
        }

        static IDepthSensor OpenSimulatedAstra()
        {
            // mscorlib's file version (4.x) is above the driver version the part needs.
            InstallDriver(typeof(object).Assembly.Location);
            var enumerator = AstraVideoSourceProvider.Instance.TryGetEnumerator(WebCamVideoSourceProvider.Instance.TryGetEnumerator());
            return (IDepthSensor)Assert.Single(enumerator.Enumerate());
        }

        [Theory]
        [InlineData(false, ProviderAvailability.NotInstalled, "works with Orbbec Astra and Astra Pro sensors, but the driver is not found.")]
        [InlineData(true, ProviderAvailability.WrongVersion, "Found obdrv4.sys version 1.0.0.0, but Astra provider needs at least 2.2.35.")]
        public void ProviderWithoutTheRightDriverSaysWhy(bool oldDriver, ProviderAvailability expected, string expectedMessage)
        {
            File.Delete(driverFile);
            if (oldDriver)
                InstallDriver(typeof(AstraTests).Assembly.Location);

            Assert.Equal(expected, AstraVideoSourceProvider.Instance.CheckAvailability(out var message));
            Assert.Contains(expectedMessage, message);
        }

        [Fact]
        public void ProviderEnumeratesTheSimulatedAstraWithItsOwnColourStream()
        {
            var source = OpenSimulatedAstra();
            Assert.Equal(ProviderAvailability.Installed, AstraVideoSourceProvider.Instance.CheckAvailability(out _));
            Assert.Equal(VideoSourceStatus.Ready, source.Status);
            Assert.Contains("vid_2bc5", source.DevicePath);
            // NiWrapper.dll is absent: the model name isn't read from the device.
            Assert.Equal("Astra", source.ModelName);
            Assert.Equal("/cymeRo.Astra;component/Properties/astra.jpg", source.ModelImageResourceName);

            Assert.Equal(2, source.SupportedModes.Count());
            var colour = source.DefaultMode.SecondaryChannelDescriptor;
            Assert.Equal((VideoFormat.Yuyv, VideoResolution.VGA), (colour.Format, colour.Resolution));

            // Properties belong to the paired webcam; there is none.
            Assert.Empty(source.AllProperties);

            // A mode the part doesn't offer is refused and leaves the source as it was.
            Assert.False(source.Init(new VideoMode(30, new ChannelDescriptor(VideoFormat.Depth, VideoResolution.QVGA))));
            Assert.Equal(VideoSourceStatus.Ready, source.Status);
        }

        [Fact]
        public void SourceStreamsDepthAndColourOfItsModeMapsThemAndStops()
        {
            var source = OpenSimulatedAstra();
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

            Assert.True(source.Init(source.DefaultMode));
            Assert.Equal(VideoSourceStatus.Initialized, source.Status);
            Assert.True(source.StartStreaming());
            Assert.Equal(VideoSourceStatus.Streaming, source.Status);
            Assert.True(enough.Wait(5000));

            // Default intrinsics (none read from the device): no camera-space table, the depth FOV from the
            // stream, and the depth-to-colour mapping correlated with the hardware registration.
            source.UpdateCoordinateMapping();
            Assert.Null(source.DepthToCameraSpaceTable);
            Assert.NotNull(source.DepthToColorApproximation);
            Assert.Equal(60, source.GetHorizontalFieldOfViewInDegrees(source.CurrentMode.PrimaryChannelDescriptor).Value, 3);
            Assert.Equal(64.2, source.GetHorizontalFieldOfViewInDegrees(source.CurrentMode.SecondaryChannelDescriptor).Value, 1);

            source.StopStreaming();
            Assert.Equal(VideoSourceStatus.Initialized, source.Status);
            source.Deinit();
            Assert.Equal(VideoSourceStatus.Ready, source.Status);

            lock (frames)
            {
                Assert.All(frames, f => Assert.Equal((640 * 480 * 2, VideoResolution.VGA, f.Item1 ? VideoFormat.Depth : VideoFormat.Yuyv),
                                                      (f.Item2, f.Item3, f.Item4)));
                foreach (var depth in new[] { true, false })
                {
                    var numbers = frames.Where(f => f.Item1 == depth).Select(f => f.Item5.Value).ToArray();
                    Assert.Equal(numbers.OrderBy(n => n).Distinct(), numbers);
                }
            }
        }
    }
}
