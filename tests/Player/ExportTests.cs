using System;
using System.IO;
using System.Linq;
using System.Text;
using cytaRia;
using cymeRo.Core.Player.Export;
using cymeRo.Core.Tasks;
using cymeRo.ViewModel;
using NAudio.Wave;
using SharpAvi;
using Xunit;

namespace cymeRo.Tests.Player
{
    public class ExportTests : IDisposable
    {
        readonly string folder = Path.Combine(Path.GetTempPath(), "player-export-" + Guid.NewGuid().ToString("N"));

        public ExportTests()
        {
            Directory.CreateDirectory(folder);
            ServiceLocator.Register(new CodecFactory(null));
        }

        public void Dispose() => Directory.Delete(folder, true);

        /// <summary>
        /// The colour tracks follow the depth track, one sensor per segment, side by side in the video.
        /// </summary>
        IBackgroundTask Export(string input, ExportFormat format, string output, int frames, int colourTracks = 1)
        {
            var layout = OptionalGrid.FillGrid(Enumerable.Range(1, colourTracks).Select(segment => new FrameSize(segment, 0)).ToArray(), 1, colourTracks);
            return CurrentModeServices.CreateExportTask(input, layout, new[] { 0 }, new FrameRange(0, frames - 1), output, format, CodecIds.Uncompressed, 70);
        }

        /// <summary>
        /// One track is written as it is, two are tiled into one picture.
        /// </summary>
        [Theory]
        [InlineData(1)]
        [InlineData(2)]
        public void ColourTracksExportToAvi(int colourTracks)
        {
            string input = TestRecording.Write(Path.Combine(folder, "in.rec"), 4, true, colourTracks);
            string output = Path.Combine(folder, "out.avi");
            var task = TestRecording.Run(Export(input, ExportFormat.Avi, output, 4, colourTracks));
            Assert.Equal(TaskStatus.Completed, task.Status);

            using (var reader = new BinaryReader(File.OpenRead(output)))
            {
                Assert.Equal("RIFF", Encoding.ASCII.GetString(reader.ReadBytes(4)));
                Assert.Equal(reader.BaseStream.Length - 8, reader.ReadUInt32());
                Assert.Equal("AVI LIST", Encoding.ASCII.GetString(reader.ReadBytes(8)));
                reader.ReadBytes(4);
                Assert.Equal("hdrlavih", Encoding.ASCII.GetString(reader.ReadBytes(8)));
                reader.ReadBytes(4 + 16);
                Assert.Equal(4, reader.ReadInt32());     // frames
                reader.ReadUInt32();
                Assert.Equal(2u, reader.ReadUInt32());   // streams: the video and the sound
                reader.ReadUInt32();
                Assert.Equal(TestRecording.Width * colourTracks, reader.ReadInt32());
                Assert.Equal(TestRecording.Height, reader.ReadInt32());
            }
        }

        [Fact]
        public void SoundTrackExportsToWave()
        {
            string input = TestRecording.Write(Path.Combine(folder, "in.rec"), 3, true);
            string output = Path.Combine(folder, "out.wav");
            var task = TestRecording.Run(Export(input, ExportFormat.Wave, output, 3));
            Assert.Equal(TaskStatus.Completed, task.Status);

            using (var wave = new WaveFileReader(output))
            {
                Assert.Equal(new WaveFormat(48000, 16, 2), wave.WaveFormat);
                Assert.Equal(3 * TestRecording.SoundBytesPerFrame / 4, wave.SampleCount);
            }
        }

        /// <summary>
        /// The player's edit: a copy keeping the colour track over frames 1 to 3.
        /// </summary>
        [Fact]
        public void EditKeepsTheChosenTrackAndFrames()
        {
            string input = TestRecording.Write(Path.Combine(folder, "in.rec"), 5, true);
            string output = Path.Combine(folder, "edited.rec");
            var task = new BackgroundEvaluationTask();
            task.SetDisplayName(input);
            task.SetDescription(output);
            task.SetFrames(new[] { new BackgroundEvaluationTask.StageFrame(1, 0) });
            task.SetFrameRange(new FrameRange(1, 3));
            Assert.Equal(TaskStatus.Completed, TestRecording.Run(task).Status);

            using (var reader = new FrameReader(File.OpenRead(output), true))
            {
                Assert.Equal(3, reader.FrameCount);
                Assert.Equal(new[] { SensorType.Color }, reader.GetRecordingInfo().GetFrameEntries().Select(e => e.GetFrameInfo()).ToArray());
                Assert.True(reader.IsFrameAvailable(2));
                // Its third frame is the recording's fourth (times count from the frame before the range, here 0).
                Assert.Equal(TimeSpan.FromMilliseconds(120), reader.GetFrameData().GetTimestamp(0, 0));
            }
        }

        /// <summary>
        /// An edit saved over its own recording that asks for a sensor the recording lacks fails before writing,
        /// and leaves the recording as it was.
        /// </summary>
        [Fact]
        public void FailedEditInPlaceKeepsTheRecording()
        {
            string input = TestRecording.Write(Path.Combine(folder, "in.rec"), 5, true);
            long length = new FileInfo(input).Length;
            var task = new BackgroundEvaluationTask();
            task.SetDisplayName(input);
            task.SetDescription(input);
            task.SetFrames(new[] { new BackgroundEvaluationTask.StageFrame(1, 5) });
            task.SetFrameRange(new FrameRange(1, 3));
            Assert.Equal(TaskStatus.Error, TestRecording.Run(task).Status);
            Assert.True(File.Exists(input));
            Assert.Equal(length, new FileInfo(input).Length);
        }

        /// <summary>
        /// An edit into the recording itself, cancelled as it starts, leaves that recording whole.
        /// </summary>
        [Fact]
        public void CancelledEditInPlaceKeepsTheRecording()
        {
            string input = TestRecording.Write(Path.Combine(folder, "in.rec"), 400, true);
            var task = new BackgroundEvaluationTask();
            task.SetDisplayName(input);
            task.SetDescription(input);
            task.SetFrames(new[] { new BackgroundEvaluationTask.StageFrame(1, 0) });
            task.SetFrameRange(new FrameRange(0, 399));
            Assert.Equal(TaskStatus.Error, TestRecording.Run(task, running => running.Cancel()).Status);

            using (var reader = new FrameReader(File.OpenRead(input), true))
                Assert.Equal(400, reader.FrameCount);
        }

        /// <summary>
        /// With two depth cameras selected, each picture's name carries its camera's letter. The pictures are WPF's
        /// PNGs (PresentationCore), which Mono lacks: there the export ends at the first picture, its name made, as
        /// the frame loop asks for that library.
        /// </summary>
        [Fact]
        public void DepthOfTwoCamerasExportsToPicturesNamedByCamera()
        {
            string input = TestRecording.Write(Path.Combine(folder, "in.rec"), 2, false, 0, depthCameras: 2);
            bool loopAskedForWpf = false;
            ResolveEventHandler resolve = (sender, e) =>
            {
                loopAskedForWpf |= e.Name.StartsWith("PresentationCore,") && new System.Diagnostics.StackTrace().ToString().Contains("DepthFrameExporter.HasNextFrame");
                return null;
            };
            AppDomain.CurrentDomain.AssemblyResolve += resolve;
            IBackgroundTask task;
            try
            {
                task = TestRecording.Run(CurrentModeServices.CreateExportTask(input, OptionalGrid.FromSequence(new FrameSize[0]), new[] { 0, 1 },
                    new FrameRange(0, 1), Path.Combine(folder, "depth.png"), ExportFormat.DepthPng, CodecIds.Uncompressed, 70));
            }
            finally
            {
                AppDomain.CurrentDomain.AssemblyResolve -= resolve;
            }
            if (loopAskedForWpf)
                return;

            Assert.Equal(TaskStatus.Completed, task.Status);
            // Per camera: its two frames and its background.
            string[] names = Directory.GetFiles(folder, "depth*").Select(Path.GetFileName).ToArray();
            Assert.Equal(3, names.Count(name => name.Contains("A") && !name.Contains("B")));
            Assert.Equal(3, names.Count(name => name.Contains("B") && !name.Contains("A")));
        }

        [Fact]
        public void CancelledExportStopsAndRemovesItsFile()
        {
            string input = TestRecording.Write(Path.Combine(folder, "in.rec"), 400, true);
            string output = Path.Combine(folder, "out.avi");
            var task = TestRecording.Run(Export(input, ExportFormat.Avi, output, 400), running => running.Cancel());
            Assert.Equal(TaskStatus.Error, task.Status);
            Assert.True(task.Progress < 1);
            Assert.False(File.Exists(output));
        }
    }
}
