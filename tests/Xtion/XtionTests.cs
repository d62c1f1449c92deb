using System.Collections.Generic;
using System.Linq;
using System.Threading;
using cymeRo.Base.VideoSource;
using cymeRo.Xtion;
using OpenNI;
using Psdrv3GateManaged.Protocol;
using Xunit;

namespace cymeRo.Tests.Xtion
{
    /// <summary>
    /// The part through its provider, on the OpenNI stand-in's simulated depth-only Xtion.
    /// </summary>
    public class XtionTests
    {
        [Fact]
        public void ProviderEnumeratesTheSimulatedXtionAsTheDepthOnlyModel()
        {
            IVideoSourceProvider provider = XtionVideoSourceProvider.Instance;
            Assert.Equal(ProviderAvailability.NoInstallationRequired, provider.CheckAvailability(out string message));

            using (IVideoSourceEnumerator enumerator = provider.TryGetEnumerator())
            {
                var source = (IDepthSensor)Assert.Single(enumerator.Enumerate());
                Assert.Same(source, enumerator.Enumerate().Single());
                Assert.Equal(VideoSourceStatus.Ready, source.Status);
                Assert.Contains("pid_0600", source.DevicePath);
                Assert.Equal("ASUS Xtion", source.ModelName);
                Assert.Equal("/cymeRo.Xtion;component/Properties/xtion.jpg", source.ModelImageResourceName);

                // No image node: only the depth modes, no properties, no depth-to-colour mapping.
                Assert.Equal(new[] { XtionModes.Vga30WithoutRgb, XtionModes.Qvga30WithoutRgb }, source.SupportedModes);
                Assert.Same(XtionModes.Vga30WithoutRgb, source.DefaultMode);
                Assert.Empty(source.AllProperties);
                Assert.False(source.SetProperty(XtionProperties.AntiFlickerProperty, PowerLineFrequency.Frequency50Hertz));
                Assert.Equal(PowerLineFrequency.Off, source.GetProperty(XtionProperties.AntiFlickerProperty));
                source.UpdateCoordinateMapping();
                Assert.Null(source.DepthToColorApproximation);

                // A colour mode is refused and leaves the source as it was.
                Assert.False(source.Init(XtionModes.Qvga30WithRgb));
                Assert.Equal(VideoSourceStatus.Ready, source.Status);
                Assert.Null(source.CurrentMode);
            }
        }

        [Fact]
        public void SourceStreamsDepthFramesOfItsModeAndStops()
        {
            using (IVideoSourceEnumerator enumerator = XtionVideoSourceProvider.Instance.TryGetEnumerator())
            {
                IVideoSource source = enumerator.Enumerate().Single();
                Assert.True(source.Init(XtionModes.Qvga30WithoutRgb));
                Assert.Equal(VideoSourceStatus.Initialized, source.Status);
                ChannelDescriptor depth = source.CurrentMode.PrimaryChannelDescriptor;
                Assert.Equal(58, source.GetHorizontalFieldOfViewInDegrees(depth).Value, 6);
                Assert.Equal(45, source.GetVerticalFieldOfViewInDegrees(depth).Value, 6);

                var frames = new List<FrameReadyArgs>();
                var firstPixels = new List<short>();
                var enough = new ManualResetEventSlim();
                source.PrimaryFrameReady += (s, e) =>
                {
                    lock (frames)
                    {
                        frames.Add(e);
                        firstPixels.Add(System.BitConverter.ToInt16(e.DataOrNull, 0));
                        if (frames.Count == 3)
                            enough.Set();
                    }
                };

                Assert.True(source.StartStreaming());
                Assert.Equal(VideoSourceStatus.Streaming, source.Status);
                Assert.True(enough.Wait(5000));
                source.StopStreaming();
                Assert.Equal(VideoSourceStatus.Initialized, source.Status);
                source.Deinit();
                Assert.Equal(VideoSourceStatus.Ready, source.Status);

                lock (frames)
                {
                    Assert.All(frames, f => Assert.Equal((320 * 240 * 2, VideoResolution.QVGA, VideoFormat.Depth), (f.DataOrNull.Length, f.Resolution, f.Format)));
                    Assert.Equal(frames.Select(f => f.TimeMilliseconds).OrderBy(t => t), frames.Select(f => f.TimeMilliseconds).Distinct());
                    // The simulated gradient, in millimetres from 0.5 m, moves from frame to frame.
                    Assert.All(firstPixels, mm => Assert.InRange(mm, 500, 2999));
                    Assert.NotEqual(firstPixels[0], firstPixels[1]);
                }
            }
        }

        [Fact]
        public void SourceOfAnAbsentDeviceReportsErrorAndFailsToInit()
        {
            var source = new XtionVideoSource(@"\\?\usb#vid_1d27&pid_0601#absent");

            Assert.Equal(VideoSourceStatus.Error, source.Status);
            Assert.Equal(@"Device \\?\usb#vid_1d27&pid_0601#absent was not found.", source.ErrorMessage);
            Assert.False(source.Init(XtionModes.Vga30WithoutRgb));
            Assert.Equal(VideoSourceStatus.Error, source.Status);
            source.Dispose();
            Assert.Equal(VideoSourceStatus.Unknown, source.Status);
        }

        [Fact]
        public void SoftwareRegistrationShiftsDepthToTheColourCameraAndKeepsTheNearer()
        {
            // No projection polynomial, colour camera 2.5 cm from the IR camera, reference plane at 1 m,
            // 0.1 mm pixels: at 1 m only the +1 pixel offset and the 0.375 rounding remain; nearer
            // depths move left. Two start lines of padding move everything up by two rows.
            ZeroPlaneInfo zeroPlane = Bytes<ZeroPlaneInfo>(7.5f, 2.5f, 100f, 0.1f);
            var mapper = new DepthToColorMapper(zeroPlane, new DepthToColorProjectionInfo(), Bytes<PaddingInfo>(2, 0, 0));

            mapper.Map(100, 200, 1000, out int colorX, out int colorY);
            Assert.Equal((101, 199), (colorX, colorY));
            mapper.Map(100, 200, 500, out colorX, out colorY);
            Assert.Equal((88, 199), (colorX, colorY));

            // QVGA: (50, 100) at 1 m and (56, 100) at 0.5 m both land on (50, 99), where the nearer stays;
            // (60, 100) at 1 m lands on (60, 99); (0, 0) lands above the image.
            var depth = new short[320 * 240];
            depth[100 * 320 + 50] = 1000;
            depth[100 * 320 + 56] = 500;
            depth[100 * 320 + 60] = 1000;
            depth[0] = 1000;
            var registered = new short[320 * 240];
            mapper.Apply(depth, registered, 320, 240);
            Assert.Equal(500, registered[99 * 320 + 50]);
            Assert.Equal(1000, registered[99 * 320 + 60]);
            Assert.Equal(2, registered.Count(mm => mm != 0));
        }

        private static T Bytes<T>(params object[] fields) where T : struct
        {
            var data = new List<byte>();
            foreach (object field in fields)
                data.AddRange(field is float f ? System.BitConverter.GetBytes(f) : System.BitConverter.GetBytes((ushort)(int)field));
            var handle = System.Runtime.InteropServices.GCHandle.Alloc(data.ToArray(), System.Runtime.InteropServices.GCHandleType.Pinned);
            try
            {
                return (T)System.Runtime.InteropServices.Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeof(T));
            }
            finally
            {
                handle.Free();
            }
        }
    }
}
