using cymeRo.Base.Statistics;
using Xunit;

namespace cymeRo.Tests.Base
{
    public class StatisticsTests
    {
        [Fact]
        public void StatisticsCountGapsAndBadFramesAfterWarmUp()
        {
            var statistics = new VideoSourceStatistics(expectedFps: 30);
            statistics.RegisterBadFrame();
            long frame = 0;
            for (; frame < 40; frame++)
                statistics.RegisterGoodFrame(frame * 1000 / 30, frame);
            Assert.Equal(0, statistics.TotalBadFrames);
            Assert.Equal(30f, statistics.CurrentFramesPerSecond);

            // Late but numbered as the next frame: no gap. Then two frames missing, by time and by number.
            statistics.RegisterGoodFrame(frame * 1000 / 30 + 70, frame);
            frame += 3;
            statistics.RegisterGoodFrame(frame * 1000 / 30 + 70, frame);
            statistics.RegisterBadFrame();
            statistics.RegisterBadFrame();

            Assert.Equal(2, statistics.TotalFrameGaps);
            Assert.Equal(2, statistics.LongestFrameGap);
            Assert.Equal(2, statistics.TotalBadFrames);
            Assert.InRange(statistics.FramesPerSecond.Average, 25, 35);
        }

        [Fact]
        public void BackgroundAreaIsUnknownUntilMeasured()
        {
            var statistics = new VideoSourceStatistics();
            Assert.Null(statistics.CurrentBackgroundArea);
            statistics.RegisterBackgroundArea(0.4);
            Assert.Equal(0.4f, statistics.CurrentBackgroundArea);
            statistics.ResetBackgroundArea();
            Assert.Null(statistics.CurrentBackgroundArea);
        }
    }
}
