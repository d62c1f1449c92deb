using System;
using System.Linq;
using cymeRo.Base.Tracking;
using zalleLixSkeletonModels;
using Xunit;

namespace cymeRo.Tests.Base
{
    public class TrackingTests
    {
        [Fact]
        public void HeightsAreKeptPerTrackingIdAndAReplacedIdCarriesOn()
        {
            var estimate = new ActorHeightsEstimate();
            for (var frame = 0; frame < 11; frame++)
                estimate.RegisterHeightValues(0, new[] { new ActorHeightData(1, frame == 5 ? (double?)null : 1.8, 0), new ActorHeightData(2, 1.6, 0) });
            // The body tracked as 2 comes back as 3: too many ids for the bodies in view, so it counts as 2.
            estimate.RegisterHeightValues(0, new[] { new ActorHeightData(1, 1.8, 0), new ActorHeightData(3, 1.6, 0) });

            var heights = estimate.GetHeights(0).OrderBy(h => h.TrackingId).ToList();

            Assert.Equal(new ulong[] { 1, 2 }, heights.Select(h => h.TrackingId));
            Assert.Equal(1.8, heights[0].ActorHeight.Value, 6);
            Assert.Equal(11, heights[0].FramesUsedForCalculation);
            Assert.Equal(1.6, heights[1].ActorHeight.Value, 6);
            Assert.Equal(12, heights[1].FramesUsedForCalculation);
            Assert.Empty(estimate.GetHeights(1));
        }

        [Fact]
        public void TheLongestTPoseRunGivesTheTakeAndShortRunsAreIgnored()
        {
            var detector = new ActorTPoseAndTakesDetector();
            for (var frame = 0; frame < 90; frame++)
            {
                // A 30-frame T-pose closest at frame 25, then a 10-frame one that matches better but is too short.
                var candidate = frame >= 10 && frame < 40 || frame >= 55 && frame < 65;
                var mismatch = frame < 10 || frame >= 40 && frame < 55 || frame >= 65 ? 1.0 : frame < 40 ? Math.Abs(frame - 25) * 0.01 : 0.0;
                detector.RegisterTPoseValues(0, new[] { new ActorTPoseData(7, candidate, mismatch, -1) }, frame);
            }

            var tPose = Assert.Single(detector.GetTPoseData(0));
            Assert.Equal(25, tPose.Key);
            Assert.Equal(25, Assert.Single(tPose.Value).FrameIndex);
            var take = Assert.Single(detector.GetTakesData(0));
            Assert.Equal(25, take.FirstFrame);
            Assert.Equal(89, take.EndFrame);
            Assert.Equal(7ul, Assert.Single(take.TPoses).TrackingId);
            Assert.Empty(detector.GetTakesData(1));
        }

        [Fact]
        public void ALongerTPoseRunAfterAShortPauseGivesItsOwnFrame()
        {
            var detector = new ActorTPoseAndTakesDetector();
            for (var frame = 0; frame < 120; frame++)
            {
                // A 30-frame T-pose closest at frame 25, a 10-frame pause, then a 40-frame one that matches worse.
                var candidate = frame >= 10 && frame < 40 || frame >= 50 && frame < 90;
                var mismatch = !candidate ? 1.0 : frame < 40 ? Math.Abs(frame - 25) * 0.01 : 0.5 + Math.Abs(frame - 70) * 0.01;
                detector.RegisterTPoseValues(0, new[] { new ActorTPoseData(7, candidate, mismatch, -1) }, frame);
            }

            Assert.InRange(Assert.Single(detector.GetTPoseData(0)).Key, 50, 89);
        }
    }
}
