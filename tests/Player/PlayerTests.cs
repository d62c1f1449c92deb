using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using cytaRia;
using cymeRo.Player.ViewModel;
using zalleLixDepthSensorCalibration;
using Xunit;

namespace cymeRo.Tests.Player
{
    public class PlayerTests : IDisposable
    {
        readonly string folder = Path.Combine(Path.GetTempPath(), "player-" + Guid.NewGuid().ToString("N"));
        readonly PlayerViewModel player = new PlayerViewModel();

        public PlayerTests()
        {
            Directory.CreateDirectory(folder);
            ServiceLocator.Register(new CodecFactory(null));
            // The program's sound output: WaveOut finds no device here.
            ServiceLocator.Register<IStreamFactory>(new AudioOutputSource());
        }

        public void Dispose()
        {
            player.Dispose();
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Keeps the first depth value of each frame the depth track shows.
        /// </summary>
        sealed class DepthSink : IDepthFrameSink
        {
            public readonly List<ushort> Shown = new List<ushort>();

            public void PushFrame(IBufferedFrameSource frame, VideoRotation rotation)
            {
                frame.Subscribe(bytes => { lock (Shown) Shown.Add(BitConverter.ToUInt16(bytes, 0)); });
            }
        }

        [Fact]
        public void OpenedRecordingStepsSeeksAndPlaysSilently()
        {
            player.OpenFile(TestRecording.Write(Path.Combine(folder, "take.rec"), 10, true));
            var playback = player.PlaybackController;
            var depth = (DeviceSource)playback.Player.GetTracks().Single(t => t is DeviceSource d && d.HasAgvSettings());
            var sink = new DepthSink();
            depth.SetActiveSink(sink);
            Assert.True(playback.IsVideoOpen);
            Assert.False(playback.IsSoundAvailable);
            Assert.Equal("01", playback.FrameIndex);
            Assert.Equal("/10", playback.FrameCount);

            playback.FrameForward();
            playback.FrameForward();
            playback.FrameBackward();
            Assert.Equal(1, playback.Player.FrameIndex);
            playback.TimeTrackValue = 7.4;
            Assert.Equal(7, playback.Player.FrameIndex);
            Assert.Equal(new[] { 0, 1, 2, 1, 7 }.Select(f => TestRecording.Depth(f, 0)), sink.Shown);

            var paused = new ManualResetEventSlim();
            player.PlaybackPaused += (sender, e) => paused.Set();
            playback.PlayForward();
            Assert.True(paused.Wait(TimeSpan.FromSeconds(10)));
            Assert.Equal(9, playback.Player.FrameIndex);
            Assert.Equal(TestRecording.Depth(9, 0), sink.Shown.Last());
            Assert.Throws<ApplicationException>(() => playback.FrameForward());
        }

        [Theory]
        [InlineData(true, "Avi Wave DepthPng")]
        [InlineData(false, "Avi DepthPng")]
        public void ExportOffersWaveOnlyWithASoundTrack(bool withSound, string offered)
        {
            player.OpenFile(TestRecording.Write(Path.Combine(folder, "take.rec"), 2, withSound));
            Assert.Equal(offered, string.Join(" ", player.ExportFormats));
        }
    }
}
