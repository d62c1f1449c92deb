using System;
using System.Collections.Generic;
using System.Linq;
using cymeRo.Base.VideoSource;
using cymeRo.Libfreenect2;
using cymeRo.Recorder;
using cymeRo.Tests.Kinect;
using cytaRia;
using Xunit;

namespace cymeRo.Tests.Libfreenect2
{
    /// <summary>
    /// Bundle slot 9 on the wrapper's stand-in native half, which simulates one Kinect v2; and the
    /// bundle's (KinectSdkLegacy, Libfreenect2) suppression pair. Alone: a bundle enumerates and
    /// disposes the enumerators the providers share with the other parts' tests.
    /// </summary>
    [Collection(nameof(Libfreenect2Tests))]
    [CollectionDefinition(nameof(Libfreenect2Tests), DisableParallelization = true)]
    public class Libfreenect2Tests
    {
        [Fact]
        public void SlotNineListsTheKinectAndItsSourceStreamsMovingDepthAndColourBarsOfTheModesSizes()
        {
            ServiceLocator.Register(new AssemblyResolver(AppDomain.CurrentDomain));
            VideoSourceHandle[] handles = VideoSourceProviderBundle.GetInstance().GetProviders().ToArray();
            // Off by default: switched on as the home page's camera types do, which releases the legacy Kinect slot.
            handles[9].Refresh(out _);
            try
            {
                Assert.Equal(ProviderAvailability.Installed, handles[9].GetAvailability());
                IVideoSource source = Assert.Single(handles[9].EnumerateSources());
                Assert.Equal("Kinect v2", source.ModelName);
                Assert.True(source.Init(source.DefaultMode));

                // Each colour frame's first row, and its pixel where the yellow bar (the second of eight, 240
                // pixels wide) starts: the bars move 8 pixels a frame.
                var rows = new List<string>();
                var yellow = new List<byte[]>();
                source.SecondaryFrameReady += (s, e) =>
                {
                    int x = (int)(((240 - 8 * e.FrameNumber.Value) % 1920 + 1920) % 1920);
                    lock (rows)
                    {
                        rows.Add(Convert.ToBase64String(e.DataOrNull, 0, 1920 * 3));
                        yellow.Add(e.DataOrNull.Skip(x * 3).Take(3).ToArray());
                    }
                };
                var (depth, colour, firstPixels) = KinectSdkTests.StreamTillThreeDepthFramesAndAColourOne(source);

                lock (depth)
                {
                    Assert.All(depth, f => Assert.Equal((new VideoResolution(512, 424), VideoFormat.Depth, 512 * 424 * 2), (f.Resolution, f.Format, f.DataLength)));
                    // The gradient's first column is 500 + 40 * frame mm.
                    Assert.Equal(depth.Select(f => (int)(500 + 40 * f.FrameNumber.Value % 4000)), firstPixels);
                    Assert.All(colour, f => Assert.Equal((new VideoResolution(1920, 1080), VideoFormat.BitmapBgr24, 1920 * 1080 * 3), (f.Resolution, f.Format, f.DataLength)));
                }
                lock (rows)
                {
                    Assert.True(rows.Count >= 2);
                    Assert.Equal(rows.Count, rows.Distinct().Count());
                    Assert.All(yellow, p => Assert.Equal(new byte[] { 16, 235, 235 }, p));
                }
            }
            finally
            {
                // Back as it was: the legacy Kinect slot on, which releases slot 9.
                handles[2].Refresh(out _);
            }
        }

        [Fact]
        public void FieldsOfViewCameraSpaceTableAndColourMappingFollowTheDevicesCameras()
        {
            using (IVideoSourceEnumerator enumerator = Libfreenect2VideoSourceProvider.Instance.TryGetEnumerator())
            {
                var source = (IDepthSensor)enumerator.Enumerate().Single();
                Assert.True(source.Init(source.DefaultMode));
                source.UpdateCoordinateMapping();

                // The simulated depth camera: f = 365.5 pixels, centre (256, 212), pixel centres, y turned up.
                var table = source.DepthToCameraSpaceTable;
                Assert.Equal(new[] { 512, 424 }, new[] { table.Width, table.Height });
                Assert.Equal(-255.5 / 365.5, table.AsArray[0].X, 3);
                Assert.Equal(211.5 / 365.5, table.AsArray[0].Y, 3);
                Assert.Equal(70.0, source.GetHorizontalFieldOfViewInDegrees(source.DefaultMode.PrimaryChannelDescriptor).Value, 1);
                Assert.Equal(60.2, source.GetVerticalFieldOfViewInDegrees(source.DefaultMode.PrimaryChannelDescriptor).Value, 1);
                // The colour camera's focal length is 1081.37 pixels: colour x grows 1081.37 / 365.5 times as fast.
                Assert.Equal(83.2, source.GetHorizontalFieldOfViewInDegrees(source.DefaultMode.SecondaryChannelDescriptor).Value, 1);
                Assert.Equal(1081.37 / 365.5, source.DepthToColorApproximation.HorizontalXCoefficient, 2);
            }
        }

        [Fact]
        public void BundleKeepsTheLegacyKinectSlotAndReleasesLibfreenect2WhenBothAreSwitchedOn()
        {
            // Both switched on, as stored per user under each provider's assembly file name.
            RegistryHelper.StoreValueForCurrentUser("cymeRo.KinectSdkLegacy", true);
            RegistryHelper.StoreValueForCurrentUser("cymeRo.Libfreenect2", true);

            var bundle = (VideoSourceProviderBundle)Activator.CreateInstance(typeof(VideoSourceProviderBundle), true);
            VideoSourceHandle[] handles = bundle.GetProviders().ToArray();
            try
            {
                Assert.Equal("cymeRo.KinectSdkLegacy.KinectSdkLegacyProvider", handles[2].GetSourceType().FullName);
                Assert.Equal(typeof(Libfreenect2VideoSourceProvider), handles[9].GetSourceType());
                Assert.True(handles[2].IsActive && handles[9].IsActive);
                Assert.Equal(ProviderAvailability.Installed, handles[9].GetAvailability());

                bundle.GetActiveSources();

                Assert.True(handles[2].IsActive);
                Assert.False(handles[9].IsActive);
                Assert.Null(handles[9].GetAvailability());
                Assert.False(RegistryHelper.RestoreBooleanValue("cymeRo.Libfreenect2", true));
            }
            finally
            {
                bundle.DisposeAll();
            }
        }
    }
}
