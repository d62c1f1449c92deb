/*
 * Wraps a video source's running statistics for display, formatting the values and flagging when
 * one should draw attention. The rate checks compare measured rates with the source's current
 * mode, and the background check compares the area with the statistics' own threshold. Every flag
 * stays false until the statistics have existed longer than five seconds. Frame drops and bad
 * frames share one loss test, and the larger of the two rates takes the warning.
 */
using System;
using cymeRo.Base.Statistics;
using cymeRo.Base.VideoSource;
using zensaNix;

namespace cymeRo.Recorder.ViewModel {

    internal class VideoStatisticsViewModel : ViewModelBase {

        /// <summary>
        /// Statistics younger than this are treated as unsettled, and no attention flag is raised
        /// before Lifetime exceeds it.
        /// </summary>
        static readonly TimeSpan MATURE_STATISTICS_MIN_LIFETIME = TimeSpan.FromSeconds(5);

        readonly IVideoSourceStatistics statistics;

        readonly IVideoSource videoSource;


        public VideoStatisticsViewModel(IVideoSourceStatistics statistics, IVideoSource source) {
            this.statistics = statistics;
            videoSource = source;
        }

        public IVideoSourceStatistics Statistics { get { return statistics; } }

        public IVideoSource VideoSource { get { return videoSource; } }
        
        public float CurrentFramesPerSecond { get { return statistics.CurrentFramesPerSecond; } }

        public float CurrentFrameDropsPerSecond { get { return statistics.CurrentFrameGapsPerSecond; } }

        public float CurrentBadFramesPerSecond { get { return statistics.CurrentBadFramesPerSecond; } }

        public string CurrentBackgroundAreaPercents { 
            get {
                var backgroundArea = statistics.CurrentBackgroundArea;
                // The area is a fraction, so 0.253 becomes "25.3%". With no measurement the result
                // is an empty string.
                return backgroundArea.HasValue ? string.Format("{0:0.0}%", backgroundArea.Value * 100) : string.Empty;
            }
        }

        public float? CurrentBackgroundAreaPercentsValue { get { return statistics.CurrentBackgroundArea; } }

        public int TotalFrameDrops { get { return statistics.TotalFrameGaps; } }

        public int TotalBadFrames { get { return statistics.TotalBadFrames; } }

        /// <summary>
        /// True when any single check below is true, so one indicator can summarise all of them.
        /// </summary>
        public bool IsAttentionNeeded { 
            get {
                return
                    IsAttentionNeededToFramesPerSecond ||
                    IsAttentionNeededToFrameDropsPerSecond ||
                    IsAttentionNeededToBadFramesPerSecond ||
                    IsAttentionNeededToBackgroundArea;
            } 
        }

        public bool IsAttentionNeededToFramesPerSecond { 
            get {
                return DoesRealFpsDifferFromModeSignificantly() && IsStatisticsMatureEnough;
            } 
        }

        public bool IsAttentionNeededToFrameDropsPerSecond { 
            get {
                // The loss is attributed to whichever of the two rates is larger. With equal rates
                // both flags fire; at 30 fps, 4 drops/s and 4 bad frames/s give 4/30 ≈ 0.13, which
                // is above 0.1.
                return IsSignificantAmountOfFramesLost() && 
                    CurrentFrameDropsPerSecond >= CurrentBadFramesPerSecond &&
                    IsStatisticsMatureEnough;
            } 
        }


        public bool IsAttentionNeededToBadFramesPerSecond {
            get {
                return IsSignificantAmountOfFramesLost() && 
                    CurrentBadFramesPerSecond >= CurrentFrameDropsPerSecond &&
                    IsStatisticsMatureEnough;
            } 
        }

        public bool IsAttentionNeededToBackgroundArea { 
            get {
                var backgroundArea = statistics.CurrentBackgroundArea;
                // Flagged only when an area has actually been measured and it falls below the
                // statistics' LowBackgroundThreshold.
                return backgroundArea.HasValue && backgroundArea.Value < statistics.LowBackgroundThreshold && IsStatisticsMatureEnough;
            } 
        }

        bool IsStatisticsMatureEnough { get { return statistics.Lifetime > MATURE_STATISTICS_MIN_LIFETIME; } }

        bool DoesRealFpsDifferFromModeSignificantly() {
            var mode = videoSource.CurrentMode;
            if (mode == null)
                return false;

            // The tolerance is 2 fps either way. For a 30 fps mode, 27.5 measured is flagged (2.5
            // > 2), but 28 is not.
            return Math.Abs(CurrentFramesPerSecond - mode.FramesPerSecond) > 2;
        }

        bool IsSignificantAmountOfFramesLost() {
            var mode = videoSource.CurrentMode;
            if (mode == null)
                return false;

            // The larger loss rate is taken as a share of the mode's rate. For a 30 fps mode, 4
            // drops/s gives 0.133 and counts, while 3 gives exactly 0.1 and does not.
            return Math.Max(CurrentFrameDropsPerSecond, CurrentBadFramesPerSecond) / mode.FramesPerSecond > 0.1f;
        }
    }
}
