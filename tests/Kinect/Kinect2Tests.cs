using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using cymeRo.Base.VideoSource;
using cymeRo.Kinect2;
using cymeRo.KinectSdkLegacy;
using Microsoft.Kinect;
using Xunit;
using zalleLixSkeletonModels;
using zalleLixSkeletonModels.Kinect2;
using zensaNix;

namespace cymeRo.Tests.Kinect
{
    /// <summary>
    /// cymeRo.KinectSdkLegacy (Kinect v2), loaded as the program loads it, on the stand-in SDK's simulated sensor.
    /// </summary>
    [Collection("Kinect")]
    public class Kinect2Tests
    {
        // The enumerator counts Kinect v2 devices through WMI, which Mono does not implement; the tests make the
        // source as the enumerator then does, from the default sensor and a dispatcher thread.
        private static void WithSource(Action<KinectVideoSource> test)
        {
            SimulatedKinect.Connected = true;
            var source = new KinectVideoSource(KinectSensor.GetDefault(), new DispatcherThread());
            try
            {
                test(source);
            }
            finally
            {
                source.Dispose();
            }
        }

        [Fact]
        public void ProgramFindsTheProviderByNameAndItNeedsTheExactV2Sdk()
        {
            // The bundle's slot 2: this assembly and type by name, the provider in its public static field.
            Type type = Assembly.Load("cymeRo.KinectSdkLegacy").GetType("cymeRo.KinectSdkLegacy.KinectSdkLegacyProvider");
            var provider = (IVideoSourceProvider)type.GetFields(BindingFlags.Public | BindingFlags.Static).Single().GetValue(null);
            Assert.Same(KinectSdkLegacyProvider.Instance, provider);

            Assert.Equal(ProviderAvailability.NotSupportedForThisOsVersion, provider.CheckAvailability(out string message));
            Assert.Equal("Kinect v.2 provider doenst support this OS version.", message);
            Assert.Null(provider.TryGetEnumerator());

            using (KinectSdkTests.SdkInstalled("v2.0.1410.9000"))
            using (IVideoSourceEnumerator enumerator = provider.TryGetEnumerator())
            {
                Assert.Equal(ProviderAvailability.Installed, provider.CheckAvailability(out message));
                Assert.Equal(string.Empty, message);
                Assert.NotNull(enumerator);
            }
        }

        [Fact]
        public void SourceStreamsMirroredDepthAndHalfSizeColour()
        {
            WithSource(source =>
            {
                Assert.Equal(VideoSourceStatus.Ready, source.Status);
                Assert.True(source.Init(source.DefaultMode));
                Assert.Equal(VideoSourceStatus.Initialized, source.Status);

                var (depth, colour, firstPixels) = KinectSdkTests.StreamTillThreeDepthFramesAndAColourOne(source);

                lock (depth)
                {
                    Assert.All(depth, f => Assert.Equal((new VideoResolution(512, 424), VideoFormat.Depth, 512 * 424 * 2), (f.Resolution, f.Format, f.DataLength)));
                    // The part mirrors and raises each frame on a task of its own, so under load they may come out of
                    // order.
                    Assert.Equal(depth.Count, depth.Select(f => f.TimeMilliseconds).Distinct().Count());
                    // Mirrored: the first pixel is the sensor's last column x = 511 of the simulated gradient,
                    // 500 + (x * 4000 / width + 40 * frame) % 4000 mm, whatever the frame (40 divides 4000).
                    Assert.All(firstPixels, p => Assert.Equal((500 + 511 * 4000 / 512) % 40, p % 40));
                    Assert.All(colour, f => Assert.Equal((new VideoResolution(960, 540), VideoFormat.Yuyv, 960 * 540 * 2), (f.Resolution, f.Format, f.DataLength)));
                    // As its mode declares them.
                    Assert.Equal(new ChannelDescriptor(VideoFormat.Yuyv, new VideoResolution(960, 540)), source.DefaultMode.SecondaryChannelDescriptor);
                }
            });
        }

        [Fact]
        public void TrackedBodyComesWithTheDepthFramesAndGivesHeightAndTPose()
        {
            WithSource(source =>
            {
                var frames = new List<K2SkeletonFrame>();
                var enough = new ManualResetEventSlim();
                // Bodies are read only for a depth frame that someone takes.
                source.PrimaryFrameReady += (s, e) => { };
                source.SkeletonDataReady += (s, e) =>
                {
                    lock (frames)
                    {
                        frames.Add(e.SkeletonFrame);
                        if (frames.Count >= 2) enough.Set();
                    }
                };
                Assert.True(source.Init(source.SupportedModes.Single(m => m.SecondaryChannelDescriptor == null)));
                Assert.True(source.StartStreaming());
                Assert.True(enough.Wait(5000));
                source.StopStreaming();

                K2SkeletonFrame frame;
                lock (frames)
                    frame = frames[0];
                K2SkeletonBody body = Assert.Single(frame.Bodies);
                Assert.All(body.JointTrackingStatuses, s => Assert.Equal(TrackingStatus.Tracked, s));
                // Camera space mirrored like the frames: x and z turned over, the person 2.5 m away.
                Assert.Equal(-2.5, body.JointGlobalPositions[0].Z, 3);
                Assert.Equal(1, frame.Floor.B, 3);

                cymeRo.Base.Tracking.ISkeletonSource skeletons = source;
                Assert.Equal(SkeletonModel.Kinect2, skeletons.Model);
                Assert.InRange(skeletons.GetActorHeights(frame).Single().ActorHeight.Value, 1.7, 1.9);
                Assert.True(skeletons.GetActorTPoseData(frame).Single().IsTPoseCandidate);
            });
        }

        [Fact]
        public void MappingTablesAreMirroredLikeTheFrames()
        {
            WithSource(source =>
            {
                Assert.True(source.Init(source.DefaultMode));
                source.UpdateCoordinateMapping();

                // The simulated depth camera: f = 365.5 pixels, centre (256, 212); column 0 is the sensor's column
                // 511.
                var table = source.DepthToCameraSpaceTable;
                Assert.Equal(new[] { 512, 424 }, new[] { table.Width, table.Height });
                Assert.Equal(-255 / 365.5, table.AsArray[0].X, 3);
                Assert.Equal(212 / 365.5, table.AsArray[0].Y, 3);
                Assert.Equal(70.6, source.GetHorizontalFieldOfViewInDegrees(source.DefaultMode.PrimaryChannelDescriptor).Value, 1);
                // The colour camera's focal length is 1081.37 pixels at 1920 wide, half that at 960.
                Assert.Equal(1081.37 / 2 / 365.5, source.DepthToColorApproximation.HorizontalXCoefficient, 2);
            });
        }

        [Fact]
        public void UnpluggedSensorGivesTheSourceItsErrorAndStreamingIsRefused()
        {
            WithSource(source =>
            {
                Assert.True(source.Init(source.DefaultMode));
                SimulatedKinect.Connected = false;
                KinectSdkTests.WaitFor(() => source.Status == VideoSourceStatus.Error);
                Assert.StartsWith("Kinect is not available.", source.ErrorMessage);
                Assert.False(source.StartStreaming());
                Assert.Equal(VideoSourceStatus.Error, source.Status);

                // Back to the state the source was in.
                SimulatedKinect.Connected = true;
                KinectSdkTests.WaitFor(() => source.Status == VideoSourceStatus.Initialized);
                Assert.Empty(source.AllProperties);
            });
        }
    }
}
