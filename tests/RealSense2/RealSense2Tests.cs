using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using cymeRo.Base;
using cymeRo.Base.VideoSource;
using cymeRo.RealSense2;
using cytaRia;
using Intel.RealSense;
using Xunit;

namespace cymeRo.Tests.RealSense2
{
    /// <summary>
    /// The part through its provider, on the stand-in SDK's simulated D435 (848x480 default, depth and colour).
    /// </summary>
    public class RealSense2Tests
    {
        // On this (non-Windows) machine the provider answers "not supported", so TryGetEnumerator gives null;
        // the tests take the enumerator the provider would create there.
        private static IVideoSourceEnumerator CreateEnumerator()
        {
            return (IVideoSourceEnumerator)typeof(RealSense2VideoSourceProvider)
                .GetMethod("CreateEnumerator", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(RealSense2VideoSourceProvider.Instance, new object[] { null });
        }

        [Fact]
        public void ProviderRefusesAnOperatingSystemOtherThanWindows81Or10WithItsMessage()
        {
            IVideoSourceProvider provider = RealSense2VideoSourceProvider.Instance;

            Assert.Equal(ProviderAvailability.NotSupportedForThisOsVersion, provider.CheckAvailability(out string message));
            Assert.StartsWith("RealSense 2.x supports only Windows 8.1 and later.", message);
            Assert.Null(provider.TryGetEnumerator());
        }

        [Fact]
        public void SimulatedDeviceIsEnumeratedOpenedStreamedAndStopped()
        {
            using (IVideoSourceEnumerator enumerator = CreateEnumerator())
            {
                IVideoSource source = Assert.Single(enumerator.Enumerate());
                Assert.Same(source, enumerator.Enumerate().Single());
                Assert.Equal("D435", source.ModelName);
                Assert.Equal(VideoSourceStatus.Ready, source.Status);

                VideoMode mode = source.DefaultMode;
                Assert.Equal(new VideoResolution(848, 480), mode.PrimaryChannelDescriptor.Resolution);
                Assert.Equal(VideoFormat.Yuyv, mode.SecondaryChannelDescriptor.Format);
                Assert.Throws<ArgumentOutOfRangeException>(() => source.Init(new VideoMode(15, mode.PrimaryChannelDescriptor, null)));
                Assert.True(source.Init(mode));
                Assert.Equal(VideoSourceStatus.Initialized, source.Status);

                var depthFrames = new List<Tuple<long?, int, VideoFormat, int>>();
                int colorFrames = 0;
                var enough = new ManualResetEventSlim();
                source.PrimaryFrameReady += (s, e) =>
                {
                    lock (depthFrames)
                    {
                        depthFrames.Add(Tuple.Create(e.FrameNumber, e.DataLength, e.Format, (int)BitConverter.ToUInt16(e.DataOrNull, 0)));
                        if (depthFrames.Count >= 3 && colorFrames > 0) enough.Set();
                    }
                };
                source.SecondaryFrameReady += (s, e) =>
                {
                    Assert.Equal(VideoFormat.Yuyv, e.Format);
                    lock (depthFrames) colorFrames++;
                };

                Assert.True(source.StartStreaming());
                Assert.Equal(VideoSourceStatus.Streaming, source.Status);
                Assert.True(enough.Wait(5000));
                source.StopStreaming();
                Assert.Equal(VideoSourceStatus.Initialized, source.Status);
                source.Deinit();
                Assert.Equal(VideoSourceStatus.Ready, source.Status);

                lock (depthFrames)
                {
                    Assert.All(depthFrames, f => Assert.Equal(Tuple.Create(848 * 480 * 2, VideoFormat.Depth), Tuple.Create(f.Item2, f.Item3)));
                    Assert.Equal(depthFrames.Select(f => f.Item1).OrderBy(n => n), depthFrames.Select(f => f.Item1).Distinct());
                    // The gradient moves, in millimetres from 0.5 m.
                    Assert.All(depthFrames, f => Assert.InRange(f.Item4, 500, 2999));
                    Assert.NotEqual(depthFrames[0].Item4, depthFrames[1].Item4);
                }
            }
        }

        [Fact]
        public void ColorExposureIsReadSetKeptInRangeAndLockedByAutoExposure()
        {
            using (IVideoSourceEnumerator enumerator = CreateEnumerator())
            {
                IVideoSource source = enumerator.Enumerate().Single();
                List<IProperty> properties = source.AllProperties.ToList();
                var exposure = (IRangeProperty)properties.Single(p => p.Name == "Controls exposure time of color camera");
                IBooleanProperty autoExposure = exposure.AutoModeProperty;
                var preset = (IEnumerationProperty)properties.Single(p => p.Name == "Preset");

                Assert.Equal(new[] { 1, 10000 }, new[] { exposure.MinValue, exposure.MaxValue });
                Assert.Equal(156f, source.GetProperty(exposure));
                Assert.False(source.IsPropertyEnabled(exposure));

                source.SetProperty(autoExposure, false);
                Assert.True(source.IsPropertyEnabled(exposure));
                source.SetProperty(exposure, 300);
                Assert.Equal(300f, source.GetProperty(exposure));
                // Out of the device's range: refused, the value stays.
                source.SetProperty(exposure, 20000);
                Assert.Equal(300f, source.GetProperty(exposure));

                Assert.Equal(1, source.GetProperty(preset));
                Assert.Equal("High Accuracy", preset.FormatValue(3));
            }
        }

        [Fact]
        public void OpenedSourceMapsDepthPixelsToCameraSpaceAndToColour()
        {
            using (IVideoSourceEnumerator enumerator = CreateEnumerator())
            {
                var source = (IDepthSensor)enumerator.Enumerate().Single();
                Assert.True(source.Init(source.DefaultMode));
                source.UpdateCoordinateMapping();

                // Pinhole depth camera: f = 0.527 * 848 pixels, principal point at the centre; y points up.
                var table = source.DepthToCameraSpaceTable;
                Assert.Equal(new[] { 848, 480 }, new[] { table.Width, table.Height });
                Assert.Equal(-423.5 / (0.527 * 848), table.AsArray[0].X, 3);
                Assert.Equal(239.5 / (0.527 * 848), table.AsArray[0].Y, 3);
                Assert.Equal(87.0, source.GetHorizontalFieldOfViewInDegrees(source.CurrentMode.PrimaryChannelDescriptor).Value, 0);
                // The colour camera's focal length is 0.728 * width: colour x grows 0.728 / 0.527 times faster.
                Assert.Equal(0.728 / 0.527, source.DepthToColorApproximation.HorizontalXCoefficient, 2);
            }
        }

        [Fact]
        public void IniProfileSetsSensorOptionsAndFilters()
        {
            string path = Path.GetTempFileName();
            try
            {
                File.WriteAllText(path, "[bright]\nDisplayName=Bright room\nApplicable.FramesPerSecond=30\nColor.EnableAutoExposure=0\n" +
                    "Color.Exposure=500\nProcessing.Spatial.Enabled=True\nProcessing.Spatial.FilterMagnitude=3\n");
                var context = new Context();
                using (var sensorHandler = new SensorHandler(context, context.QueryDevices()[0], new TraceWriter("test")))
                using (var processor = new cymeRo.RealSense2.FrameProcessor())
                {
                    SettingsProfile profile = SettingsProfile.FromFile(path).Single();
                    Assert.Equal("Bright room", profile.DisplayName);
                    Assert.True(profile.IsApplicableTo(sensorHandler.GetDefaultVideoMode()));

                    profile.ApplyTo(sensorHandler, processor);
                    Assert.Equal(new[] { 0f, 500f }, new[] { sensorHandler.ColorOptions[Option.EnableAutoExposure].Value, sensorHandler.ColorOptions[Option.Exposure].Value });
                    Assert.Equal(new[] { true, false }, new[] { processor.EnableSpatial, processor.EnableTemporal });
                    Assert.Equal(3f, processor.SpatialOptions[Option.FilterMagnitude].Value);
                    Assert.False(SettingsProfile.HaveConflicts(profile, SettingsProfile.FromCurrentValues(sensorHandler, processor)));
                }
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
