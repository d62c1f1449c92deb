using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using cymeRo.Base;
using cymeRo.Base.Helpers;
using cymeRo.Base.VideoSource;
using cymeRo.Kinect4Azure;
using K4AdotNet.Record;
using K4AdotNet.Sensor;
using Xunit;

namespace cymeRo.Tests.Kinect4Azure
{
    /// <summary>
    /// Through K4AVideoSourceProvider.Instance as the program creates it, over the stand-in's simulated device.
    /// One class: the device is opened by one handle at a time (the converter's tests, which record through it, share its collection).
    /// </summary>
    [Collection("K4A device")]
    public class K4ATests
    {
        private static readonly IVideoSourceProvider Provider = K4AVideoSourceProvider.Instance;

        /// <summary>The enumerator as the provider makes it, past the Windows 10 check this machine fails.</summary>
        private static IVideoSourceEnumerator CreateEnumerator()
            => (IVideoSourceEnumerator)typeof(VideoSourceProviderBase)
                .GetMethod("CreateEnumerator", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(Provider, new object[] { null });

        [Fact]
        public void ProviderRefusesThisOperatingSystem()
        {
            Assert.Equal(ProviderAvailability.NotSupportedForThisOsVersion, Provider.CheckAvailability(out var message));
            Assert.Contains("17134", message);
            Assert.Null(Provider.TryGetEnumerator());
        }

        [Fact]
        public void SourceOpensStreamsAndStops()
        {
            using (var enumerator = CreateEnumerator())
            {
                var source = (IDepthSensor)Assert.Single(enumerator.Enumerate());
                Assert.Equal(VideoSourceStatus.Ready, source.Status);
                var mode = source.DefaultMode;
                Assert.True(source.Init(mode));
                Assert.Equal(VideoSourceStatus.Initialized, source.Status);

                var depth = new ConcurrentQueue<FrameReadyArgs>();
                var color = new ConcurrentQueue<FrameReadyArgs>();
                source.PrimaryFrameReady += (s, e) => depth.Enqueue(e);
                source.SecondaryFrameReady += (s, e) => color.Enqueue(e);
                Assert.True(source.StartStreaming());
                Assert.Equal(VideoSourceStatus.Streaming, source.Status);
                SpinWait.SpinUntil(() => depth.Count >= 3 && color.Count >= 3, 10000);
                source.StopStreaming();
                Assert.Equal(VideoSourceStatus.Initialized, source.Status);

                Assert.True(depth.Count >= 3 && color.Count >= 3);
                var d = depth.ToArray();
                Assert.All(d, f => Assert.Equal((mode.PrimaryChannelDescriptor.Resolution, VideoFormat.Depth), (f.Resolution, f.Format)));
                Assert.Equal(640 * 576 * 2, d[0].DataLength);
                Assert.True(d.Zip(d.Skip(1), (a, b) => b.TimeMilliseconds > a.TimeMilliseconds).All(x => x));
                var c = color.First();
                Assert.Equal((mode.SecondaryChannelDescriptor.Resolution, VideoFormat.Jpeg), (c.Resolution, c.Format));
                Assert.Equal(new byte[] { 0xFF, 0xD8 }, c.DataOrNull.Take(2));
            }
        }

        [Fact]
        public void ColourControlsFollowAutoAndClampExposure()
        {
            using (var enumerator = CreateEnumerator())
            {
                var source = (IDepthSensor)enumerator.Enumerate().Single();
                Assert.True(source.Init(source.DefaultMode));
                var props = source.AllProperties.ToArray();
                var autoExposure = props.OfType<BooleanProperty>().First();
                var exposure = props.OfType<RangeProperty>().First();
                Assert.Equal((-11, -3), (exposure.MinValue, exposure.MaxValue));

                Assert.False(source.IsPropertyEnabled(exposure));
                Assert.False(source.SetProperty(exposure, -8));
                Assert.True(source.SetProperty(autoExposure, false));
                Assert.True(source.IsPropertyEnabled(exposure));
                Assert.Equal(-7, source.GetProperty(exposure)); // the device's 16670 us
                Assert.True(source.SetProperty(exposure, 5));
                Assert.Equal(-3, source.GetProperty(exposure));
            }
        }

        [Fact]
        public void CalibrationDarkeningForcesAndRestoresExposureAndGain()
        {
            using (var enumerator = CreateEnumerator())
            {
                var source = (IDepthSensor)enumerator.Enumerate().Single();
                Assert.True(source.Init(source.DefaultMode));
                var props = source.AllProperties.ToArray();
                var autoExposure = props.OfType<BooleanProperty>().First();
                var ranges = props.OfType<RangeProperty>().ToArray();
                var exposure = ranges[0];
                var gain = ranges.Single(p => p.AutoModeProperty == autoExposure && p != exposure);
                var darkening = (EnumerationProperty)props.Last();
                var none = darkening.AllValues.First();
                var high = darkening.AllValues.Last();
                source.SetProperty(autoExposure, false);
                source.SetProperty(exposure, -8);
                source.SetProperty(gain, 200);

                Assert.True(source.SetProperty(darkening, high));
                Assert.Equal(high, source.GetProperty(darkening));
                Assert.False(source.IsPropertyEnabled(exposure));
                source.SetProperty(autoExposure, true); // refused while darkened
                Assert.True(source.SetProperty(darkening, none));
                // restored from the cached user values, read back from the device
                Assert.Equal((false, -8, 200), (source.GetProperty(autoExposure), source.GetProperty(exposure), source.GetProperty(gain)));
            }
        }
    
        [Theory]
        [InlineData(0, 75.0)] // narrow unbinned with colour: every pixel valid
        [InlineData(2, 119.0)] // wide binned with colour: the lens circle leaves the edge pixels invalid, patched
        public void MappingComesFromTheCalibration(int modeIndex, double expectedHorizontalFov)
        {
            using (var enumerator = CreateEnumerator())
            {
                var source = (IDepthSensor)enumerator.Enumerate().Single();
                var mode = source.SupportedModes.ElementAt(modeIndex);
                Assert.True(source.Init(mode));
                Assert.Throws<InvalidOperationException>(() => source.DepthToCameraSpaceTable);
                source.UpdateCoordinateMapping();

                var table = source.DepthToCameraSpaceTable;
                Assert.Equal((mode.PrimaryChannelDescriptor.Resolution.Width, mode.PrimaryChannelDescriptor.Resolution.Height), (table.Width, table.Height));
                Assert.DoesNotContain(table.AsArray, v => double.IsNaN(v.X) || double.IsNaN(v.Y));
                Assert.InRange(source.GetHorizontalFieldOfViewInDegrees(mode.PrimaryChannelDescriptor).Value, expectedHorizontalFov - 1, expectedHorizontalFov + 1);
                Assert.Equal(90, source.GetHorizontalFieldOfViewInDegrees(mode.SecondaryChannelDescriptor));
                Assert.NotNull(source.DepthToColorApproximation);
            }
        }

        [Fact]
        public void DeviceHeldElsewhereGivesErrorUntilReleased()
        {
            Assert.True(Device.TryOpen(out var other, 0));
            using (var enumerator = CreateEnumerator())
            {
                using (other)
                {
                    var failed = (IDepthSensor)enumerator.Enumerate().Single();
                    Assert.Equal(VideoSourceStatus.Error, failed.Status);
                    Assert.Equal("Cannot open device: 0", failed.ErrorMessage);
                    Assert.False(failed.Init(failed.DefaultMode));
                    Assert.False(failed.StartStreaming());
                }
                var source = (IDepthSensor)enumerator.Enumerate().Single();
                Assert.Equal(VideoSourceStatus.Ready, source.Status);
                var refused = new VideoMode(30, new ChannelDescriptor(VideoFormat.Depth, new VideoResolution(320, 240)), null);
                Assert.False(source.Init(refused));
                Assert.Equal(VideoSourceStatus.Ready, source.Status);
            }
        }

        [Theory]
        [InlineData(ImageFormat.ColorMjpg, VideoFormat.Jpeg)]
        [InlineData(ImageFormat.ColorBgra32, VideoFormat.BitmapBgr24)]
        public void ReaderReadsARecordingOfTheDevice(ImageFormat colorFormat, VideoFormat expectedFormat)
        {
            var path = Path.Combine(Path.GetTempPath(), "k4a-" + Guid.NewGuid().ToString("N") + ".mkv");
            try
            {
                Assert.True(Device.TryOpen(out var device, 0));
                using (device)
                {
                    var config = new DeviceConfiguration { DepthMode = DepthMode.NarrowView2x2Binned, ColorResolution = ColorResolution.R720p, ColorFormat = colorFormat, CameraFps = FrameRate.Thirty };
                    device.StartCameras(config);
                    using (var recorder = new K4AdotNet.Record.Recorder(path, device, config))
                    {
                        recorder.WriteHeader();
                        var written = 0;
                        while (written < 3)
                        {
                            if (device.TryGetCapture(out var capture))
                            {
                                using (capture)
                                    recorder.WriteCapture(capture);
                                written++;
                            }
                        }
                    }
                    device.StopCameras();
                }

                using (var reader = new K4AVideoReader(path))
                {
                    Assert.Equal("000000000001", reader.UniqueDeviceName);
                    Assert.Equal((320, 288, 30), (reader.VideoMode.PrimaryChannelDescriptor.Resolution.Width, reader.VideoMode.PrimaryChannelDescriptor.Resolution.Height, reader.VideoMode.FramesPerSecond));
                    Assert.Equal(expectedFormat, reader.VideoMode.SecondaryChannelDescriptor.Format);
                    Assert.True(reader.LengthMilliseconds >= 66);
                    Assert.NotNull(reader.DepthToColorApproximation);
                    var frames = 0;
                    while (reader.Next())
                    {
                        frames++;
                        Assert.Equal(320 * 288 * 2, reader.CurrentPrimaryFrame.DataLength);
                        Assert.Equal(expectedFormat, reader.CurrentSecondaryFrame.Format);
                    }
                    Assert.Equal(3, frames);
                    if (expectedFormat == VideoFormat.BitmapBgr24)
                        Assert.Equal(1280 * 720 * 3, reader.CurrentSecondaryFrame.DataLength);
                }
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void ReaderRefusesOtherFiles()
        {
            var path = Path.GetTempFileName();
            try
            {
                File.WriteAllBytes(path, new byte[64]);
                Assert.Throws<ApplicationException>(() => new K4AVideoReader(path));
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
