using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace cymeRo.Tests.VideoSync
{
    public class SoundSyncTests
    {
        [Fact]
        public async Task SameSoundRecordedAtAnOffsetIsSynchronisedToThatOffset()
        {
            using (var recordings = new Recordings())
            {
                short[] sound = Recordings.Sound(24);
                const int shift = 57;
                string early = recordings.Write("early.rec", 500, null, sound);
                string late = recordings.Write("late.rec", 500, null, sound.Skip(shift * Recordings.SoundPerFrame).ToArray());

                using (var sync = new ProgressViewModel())
                {
                    TimingOptions[] results = await sync.LoadItemsAsync(new[] { early, late });
                    // The later recording starts at the sync point; the earlier one reaches it after the offset.
                    Assert.Equal(new int?[] { shift, 0 }, results.Select(r => r.MaxFrames).ToArray());
                    Assert.Equal(results[0].Index, results[1].Index);
                }
            }
        }

        [Fact]
        public async Task ARecordingWithoutSoundGivesNoSynchronisation()
        {
            using (var recordings = new Recordings())
            using (var sync = new ProgressViewModel())
            {
                string withSound = recordings.Write("sound.rec", 50, null, Recordings.Sound(2));
                string silent = recordings.Write("silent.rec", 50, f => 40, null);
                Assert.Null(await sync.LoadItemsAsync(new[] { withSound, silent }));
                Assert.False(sync.IsSynchronizing);
            }
        }
    }
}
