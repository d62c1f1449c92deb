using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace cymeRo.Tests.VideoSync
{
    public class FlashSyncTests
    {
        [Fact]
        public async Task TheSameFlashesRecordedAtAnOffsetAreSynchronisedToThatOffset()
        {
            // Double flashes at uneven gaps, as a flash sequence has them.
            var flashes = new[] { 30, 47, 80, 101, 150, 171 };
            byte Light(int frame) => flashes.Any(f => frame >= f && frame < f + 2) ? (byte)220 : (byte)40;
            const int shift = 23;
            using (var recordings = new Recordings())
            {
                var files = new[] { recordings.Write("a.rec", 200, Light, null), recordings.Write("b.rec", 180, f => Light(f + shift), null) };
                var readers = files.Select(f => new FrameReader(File.OpenRead(f), true)).ToArray();
                // As the module combines the videos and plays them.
                using (var combined = new FrameRecorder())
                {
                    foreach (var reader in readers)
                        Assert.True(combined.AddSource(reader, 0, null) >= 0);
                    var player = new FramePlayer(combined, new CodecFactory(new ImagingFactory()));

                    using (var sync = new FrameComputation(files, readers))
                    {
                        var found = await sync.ComputeFramesAsync(player, new DeviceSource[0], new FlashDetector[2]);
                        Assert.Equal(new[] { 6, 6 }, found.Select(d => d.FlashCount()));
                        Assert.Equal(new int?[] { 0, shift }, found.Select(d => d.GetPendingIndex()));
                    }
                }
            }
        }
    }
}
