using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using cymeRo.Base;
using cymeRo.Base.VideoSource;
using cymeRo.Base.VideoSource.Helpers;
using zalleLixDepthSensorCalibration;
using Xunit;

namespace cymeRo.Tests.Base
{
    public class DeviceHelperTests
    {
        /// <summary>
        /// Colour in the primary channel, 2x1 depth in the secondary; runs its script when the accumulator subscribes.
        /// </summary>
        sealed class DepthSensor : IDepthSensor
        {
            EventHandler<FrameReadyArgs> secondary;
            public Action<DepthSensor> OnSubscribed = delegate { };
            public VideoSourceStatus Status { get; private set; } = VideoSourceStatus.Streaming;
            public VideoMode CurrentMode { get; } = new VideoMode(30,
                new ChannelDescriptor(VideoFormat.BitmapBgr24, new VideoResolution(2, 1)), new ChannelDescriptor(VideoFormat.Depth, new VideoResolution(2, 1)));

            public event EventHandler StatusChanged;
            public event EventHandler<FrameReadyArgs> PrimaryFrameReady { add { } remove { } }
            public event EventHandler<FrameReadyArgs> SecondaryFrameReady
            {
                add { secondary += value; OnSubscribed(this); }
                remove { secondary -= value; }
            }

            public void Frame(params short[] depth)
            {
                byte[] data = null;
                if (depth.Length > 0)
                    Buffer.BlockCopy(depth, 0, data = new byte[depth.Length * 2], 0, data.Length);
                secondary(this, new FrameReadyArgs(data, CurrentMode.SecondaryChannelDescriptor.Resolution, VideoFormat.Depth, 0));
            }

            public void Stop()
            {
                Status = VideoSourceStatus.Ready;
                StatusChanged(this, EventArgs.Empty);
            }

            public bool RequiresSoloBackgroundEvaluation => false;
            public IDepthToCameraSpaceTable DepthToCameraSpaceTable => null;
            public IDepthToColorApproximation DepthToColorApproximation => null;
            public void UpdateCoordinateMapping() { }
            public IEnumerable<VideoMode> SupportedModes => new[] { CurrentMode };
            public VideoMode DefaultMode => CurrentMode;
            public bool Init(VideoMode mode) => true;
            public bool StartStreaming() => true;
            public void StopStreaming() { }
            public void Deinit() { }
            public string ErrorMessage => null;
            public double? GetHorizontalFieldOfViewInDegrees(ChannelDescriptor channel) => null;
            public double? GetVerticalFieldOfViewInDegrees(ChannelDescriptor channel) => null;
            public bool HasBuiltInPropertyDialog => false;
            public bool ShowBuiltInPropertyDialog(IntPtr hwndOwner, int x, int y) => false;
            public string ModelName => "depth";
            public string ModelImageResourceName => null;
            public string DevicePath => "depth";
            public IEnumerable<IProperty> AllProperties => new IProperty[0];
            public bool SetProperty(IProperty property, object value) => false;
            public object GetProperty(IProperty property) => null;
            public bool IsPropertyEnabled(IProperty property) => false;
        }

        [Fact]
        public void AccumulatorAveragesDepthFramesAfterTheSkippedOnes()
        {
            var sensor = new DepthSensor();
            sensor.OnSubscribed = s =>
            {
                s.Frame(999, 999);
                s.Frame();
                s.Frame(100, 200);
                s.Frame(300, 401);
            };

            Assert.Equal(new short[] { 200, 300 }, DepthFrameAccumulator.Accumulate(sensor, 2, 1, 5000));
        }

        [Fact]
        public void AccumulatorLeavesOutAFrameThatComesAfterTheCount()
        {
            var sensor = new DepthSensor();
            sensor.OnSubscribed = s =>
            {
                s.Frame(100, 200);
                s.Frame(300, 400);
                s.Frame(1000, 1000);
            };

            Assert.Equal(new short[] { 200, 300 }, DepthFrameAccumulator.Accumulate(sensor, 2, 0, 5000));
        }

        [Fact]
        public void AccumulatorFailsWhenStreamingStopsOrFramesDoNotCome()
        {
            var stopping = new DepthSensor { OnSubscribed = s => ThreadPool.QueueUserWorkItem(_ => { Thread.Sleep(20); s.Stop(); }) };
            Assert.Throws<InvalidOperationException>(() => DepthFrameAccumulator.Accumulate(stopping, 2, 0, 5000));

            var silent = new DepthSensor();
            Assert.Throws<TimeoutException>(() => DepthFrameAccumulator.Accumulate(silent, 2, 0, 50));
        }

        [Fact]
        public void BackgroundChangerSetsTheLatestValueAndRetriesAFailedOne()
        {
            var applied = new BlockingCollection<int>();
            var entered = new ManualResetEventSlim();
            var release = new ManualResetEventSlim();
            var failed = false;
            using (var changer = new BackgroundChanger<int>(value =>
            {
                entered.Set();
                if (value == 1)
                    release.Wait();
                if (value == 3 && !failed)
                {
                    failed = true;
                    throw new InvalidOperationException();
                }
                applied.Add(value);
            }, TimeSpan.FromMilliseconds(1)))
            {
                changer.SetValue(1);
                Assert.True(entered.Wait(5000));
                changer.SetValue(2);
                changer.SetValue(3);
                release.Set();

                Assert.True(applied.TryTake(out var first, 5000));
                Assert.True(applied.TryTake(out var second, 5000));
                Assert.Equal(new[] { 1, 3 }, new[] { first, second });
                Assert.True(failed);
                Assert.False(applied.TryTake(out _, 50));
            }
        }
    }
}
