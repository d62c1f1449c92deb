using System.IO;
using System.Linq;
using System.Threading;
using cymeRo.Core.Tasks;
using Xunit;

namespace cymeRo.Tests.VideoSync
{
    public class SaveTests
    {
        [Fact]
        public void TheSyncedSetIsSavedOverTheChosenIntervalWithTheVideosFramesAligned()
        {
            byte Scene(int t) => (byte)(3 * t);
            using (var recordings = new Recordings())
            {
                // The second camera started 15 frames later: its frame 5 shows what the first one's frame 20 shows.
                string first = recordings.Write("a.rec", 60, Scene, null), second = recordings.Write("b.rec", 50, f => Scene(f + 15), null);
                string saved = Path.Combine(Path.GetDirectoryName(first), "synced.rec");
                // As the module combines the videos, synchronises them and saves the interval: the channels are copied,
                // as none is undistorted or turned.
                using (var combined = new FrameRecorder())
                {
                    combined.AddSource(new FrameReader(File.OpenRead(first), true), 0, null);
                    combined.AddSource(new FrameReader(File.OpenRead(second), true), 0, null);
                    combined.SetOffsets(new int?[] { 20, 5 });
                    Assert.Equal(45, combined.FrameCount);

                    var recorder = new FrameRecorder2(combined, new FrameRange(10, 39));
                    recorder.SetDescription(saved);
                    var finished = new ManualResetEventSlim();
                    recorder.AddStatusChangedHandler((s, e) => { if (recorder.Status == TaskStatus.Completed || recorder.Status == TaskStatus.Error) finished.Set(); });
                    recorder.Start();
                    Assert.True(finished.Wait(10000));
                    Assert.Equal(TaskStatus.Completed, recorder.Status);
                    recorder.Dispose();
                }

                using (var reader = new FrameReader(File.OpenRead(saved), true))
                {
                    Assert.Equal(30, reader.FrameCount);
                    Assert.Equal(2, reader.GetRecordingInfo().GetFrameEntries().Single().GetFrameList().Count);
                    for (int frame = 0; frame < reader.FrameCount; frame++)
                    {
                        Assert.True(reader.IsFrameAvailable(frame));
                        var data = reader.GetFrameData();
                        foreach (int camera in new[] { 0, 1 })
                        {
                            data.GetRange(0, camera, out int length, out int offset);
                            Assert.Equal(Scene(25 + frame), data.GetRawData()[offset]);
                        }
                    }
                }
            }
        }
    }
}
