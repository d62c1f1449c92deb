using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using cymeRo.ViewModel;
using Xunit;

namespace cymeRo.Tests.VideoSync
{
    public class MergeTests
    {
        [Fact]
        public async Task TheMachinesRecordingsOfADistributedTakeMergeIntoOneFileWithAllTheirStreams()
        {
            using (var recordings = new Recordings())
            {
                string master = recordings.Write("master.rec", 6, f => (byte)(10 * f), Recordings.Sound(1), CaptureOptions.DistributedMasterReference, "take");
                string slave = recordings.Write("slave.rec", 6, f => (byte)(100 + f), null, CaptureOptions.DistributedRelativeOnChild, "take");
                string merged = Path.Combine(Path.GetDirectoryName(master), "merged.rec");

                // Compiled once beforehand: the view model posts its progress through the main window's dispatcher, which
                // tests lack, once a merge runs longer than 200 ms.
                using (var warmUp = new MultiStreamWriter(new[] { master, slave }.Select(File.OpenRead), new MemoryStream()))
                    while (warmUp.TryWriteNextFrame()) { }

                var merger = new VideoMergerViewModel();
                await merger.RunAsync(new[] { master, slave }, merged, CancellationToken.None);

                Assert.Equal(1, merger.Progress);
                using (var reader = new FrameReader(File.OpenRead(merged), true))
                {
                    Assert.Equal(6, reader.FrameCount);
                    var entries = reader.GetRecordingInfo().GetFrameEntries();
                    Assert.Equal(new[] { SensorType.Color, SensorType.Sound }, entries.Select(e => e.GetFrameInfo()).Distinct().OrderBy(t => t).ToArray());
                    Assert.Equal(2, entries.Where(e => e.GetFrameInfo() == SensorType.Color).Sum(e => e.GetFrameList().Count));
                }
            }
        }

        /// <summary>
        /// An input that can't be opened fails the merge before the output is made: a file already at the output path
        /// stays as it was.
        /// </summary>
        [Fact]
        public async Task AMergeWhoseInputIsMissingLeavesTheFileAtTheOutputPath()
        {
            using (var recordings = new Recordings())
            {
                string hall = recordings.Write("hall.rec", 2, f => 10, null);
                string folder = Path.GetDirectoryName(hall);
                string merged = Path.Combine(folder, "merged.rec");
                File.WriteAllText(merged, "an earlier merge");

                var merger = new VideoMergerViewModel();
                await Assert.ThrowsAsync<ApplicationException>(
                    () => merger.RunAsync(new[] { hall, Path.Combine(folder, "stage.rec") }, merged, CancellationToken.None));

                Assert.Equal("an earlier merge", File.ReadAllText(merged));
            }
        }

        /// <summary>
        /// A slave machine that recorded sound only has no video track to take its times from.
        /// </summary>
        [Fact]
        public void ASoundOnlySlaveMergesWithItsMaster()
        {
            using (var recordings = new Recordings())
            {
                string master = recordings.Write("master.rec", 6, f => (byte)(10 * f), Recordings.Sound(1), CaptureOptions.DistributedMasterReference, "take");
                string slave = recordings.Write("slave.rec", 6, null, Recordings.Sound(1), CaptureOptions.DistributedRelativeOnChild, "take");
                var output = new MemoryStream();

                using (var merger = new MultiStreamWriter(new[] { master, slave }.Select(File.OpenRead), output))
                    while (merger.TryWriteNextFrame()) { }

                using (var reader = new FrameReader(new MemoryStream(output.ToArray()), true))
                    Assert.Equal(6, reader.FrameCount);
            }
        }

        /// <summary>
        /// Recordings that are no parts of one distributed take: the suggested output is a new file beside the first.
        /// </summary>
        [Fact]
        public void MergingTwoPlainRecordingsSuggestsANewFile()
        {
            using (var recordings = new Recordings())
            {
                string hall = recordings.Write("hall.rec", 2, f => 10, null);
                string stage = recordings.Write("stage.rec", 2, f => 20, null);
                var merge = new MergeVideosViewModel();

                merge.AddInputFiles(new[] { stage, hall });

                Assert.Equal(Path.GetDirectoryName(hall), Path.GetDirectoryName(merge.OutputFile));
                Assert.DoesNotContain(merge.OutputFile, new[] { hall, stage });
                Assert.False(File.Exists(merge.OutputFile));
            }
        }
    }
}
