using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using cytaRia;
using cymeRo.Player.ViewModel;
using zalleLixDepthSensorCalibration;
using zensaNix.VideoPanel;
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
            ServiceLocator.Register<IVideoPanelChannelFactory>(new NoPictures());
        }

        public void Dispose()
        {
            player.Dispose();
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// The video panel's channels are WPF types, which Mono lacks (no class implementing IVideoPanelChannel
        /// loads): the player's screens are built without pictures. A depth track's screen reads its picture's
        /// name, so the recordings opened in the player here have colour tracks only.
        /// </summary>
        sealed class NoPictures : IVideoPanelChannelFactory
        {
            public IVideoPanelChannel CreateChannel(DeviceSource source) => null;

            public IVideoPanelChannel CreateChannel(DeviceSource source, KinectSkeletonSource skeletonSource) => null;

            public IVideoPanelChannel CreateChannel(DeviceInfo3 deviceInfo) => null;
        }

        /// <summary>
        /// Keeps the first byte of each frame the track shows.
        /// </summary>
        sealed class FrameSink : IDepthFrameSink
        {
            public readonly List<byte> Shown = new List<byte>();

            public void PushFrame(IBufferedFrameSource frame, VideoRotation rotation)
            {
                frame.Subscribe(bytes => { lock (Shown) Shown.Add(bytes[0]); });
            }
        }

        [Fact]
        public void OpenedRecordingStepsSeeksAndPlaysSilently()
        {
            player.OpenFile(TestRecording.Write(Path.Combine(folder, "take.rec"), 10, true, withDepth: false));
            var playback = player.PlaybackController;
            var sink = new FrameSink();
            playback.Player.GetTracks().OfType<DeviceSource>().Single().SetActiveSink(sink);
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
            Assert.Equal(new[] { 0, 1, 2, 1, 7 }.Select(f => TestRecording.Colour(f, 0)), sink.Shown);

            var paused = new ManualResetEventSlim();
            player.PlaybackPaused += (sender, e) => paused.Set();
            playback.PlayForward();
            Assert.True(paused.Wait(TimeSpan.FromSeconds(10)));
            Assert.Equal(9, playback.Player.FrameIndex);
            Assert.Equal(TestRecording.Colour(9, 0), sink.Shown.Last());
            Assert.Throws<ApplicationException>(() => playback.FrameForward());
        }

        [Theory]
        [InlineData(true, "Avi Wave")]
        [InlineData(false, "Avi")]
        public void ExportOffersWaveOnlyWithASoundTrack(bool withSound, string offered)
        {
            player.OpenFile(TestRecording.Write(Path.Combine(folder, "take.rec"), 2, withSound, withDepth: false));
            Assert.Equal(offered, string.Join(" ", player.ExportFormats));
        }

        /// <summary>
        /// One screen per camera; the video export and the edit take the selected screens' tracks, the sound
        /// needs no selection.
        /// </summary>
        [Fact]
        public void SelectedScreensChooseWhatIsExported()
        {
            player.OpenFile(TestRecording.Write(Path.Combine(folder, "take.rec"), 2, true, colourCameras: 2, withDepth: false));
            var screens = player.ScreenManager;
            Func<string> allowed = () => string.Join(" ", player.ExportFormats.Where(format => player.ExportCommand.CanExecute(format)))
                + (player.SaveSelectedCommand.CanExecute(null) ? " Save" : "");
            Assert.Equal(2, screens.ScreensCount);
            Assert.Equal("Wave", allowed());

            screens.SelectAllCommand.Execute(null);
            Assert.Equal("Avi Wave Save", allowed());
            Assert.Equal(new[] { 0, 1 }, screens.GetSelectedColorChannels().Select(track => track.GetProductId()));
            ((IPlayerScreenViewModel)screens.Screens[0].Tag).IsSelected = false;
            screens.InvertSelectionCommand.Execute(null);
            Assert.Equal(new[] { 0 }, screens.GetSelectedColorChannels().Select(track => track.GetProductId()));
            screens.UnselectAllCommand.Execute(null);
            Assert.Equal("Wave", allowed());
        }
    }
}
