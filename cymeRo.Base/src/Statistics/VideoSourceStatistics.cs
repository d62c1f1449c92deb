/*
 * Tracks the frame quality of a video stream. Callers report delivered frames with
 * RegisterGoodFrame, rejected frames with RegisterBadFrame and background samples with
 * RegisterBackgroundArea. From these the class derives missed frames (gaps), smoothed per-second
 * rates of good frames, bad frames and gaps, the longest bad run and gap, and running statistics
 * of the rates after warm-up. Every update happens under syncRoot; counters and current rates are
 * volatile so their getters read without locking. Reset(expectedFps) restarts everything and seeds
 * the good-frame rate that gap detection uses until smoothing warms up.
 */
using System;
using zalleLixMath;

namespace cymeRo.Base.Statistics
{
    /// <summary>
    /// Gathers statistics about a video source such as RGB color stream or depth stream.
    /// Statistics can be updated asynchronously if <see>RegisterGoodFrame</see> or <see>RegisterBadFrame</see> are being called from different threads.
    /// </summary>
    public class VideoSourceStatistics : IVideoSourceStatistics, IVideoRecordItemStatistics
    {
        #region constants

        public const double DEFAULT_BETA = 0.1;
        public const int DEFAULT_WINDOW_SIZE = 300;
        public const int DEFAULT_WARM_UP_SIZE = 30;
        public const double DEFAULT_LOW_BACKGROUND_THRESHOLD = 0.35;

        #endregion

        #region fields

        private readonly object syncRoot = new object();
        private readonly double lowBackgroundThreshold;

        /// <summary>
        /// Time of the previous good frame, 0 after a reset, so the first frame's interval is
        /// measured from 0.
        /// </summary>
        private long lastGoodFrameTimeMilliseconds;
        /// <summary>
        /// Null until a good frame arrives with a frame number; number-based gap detection needs
        /// two such frames.
        /// </summary>
        private long? lastGoodFrameNumber;
        private volatile int totalGoodFrames;
        private volatile int totalBadFrames;
        private volatile int totalFrameGaps;
        private volatile int longestBadFramesSegment;
        private volatile int longestFrameGap;
        private volatile float currentGoodFramesPerSecond;
        private volatile float currentBadFramesPerSecond;
        private volatile float currentFrameGapsPerSecond;
        /// <summary>
        /// Length of the current run of bad frames; RegisterGoodFrame folds it into
        /// longestBadFramesSegment and clears it.
        /// </summary>
        private int currentBadFramesSegment;
        /// <summary>
        /// Running statistics of the current rates, fed once per good frame after warm-up and read
        /// through FramesPerSecond, BadFramesPerSecond and FrameGapsPerSecond.
        /// </summary>
        private StatisticalValueAccumulator goodFramesPerSecondAccumulator = new StatisticalValueAccumulator();
        private StatisticalValueAccumulator badFramesPerSecondAccumulator = new StatisticalValueAccumulator();
        private StatisticalValueAccumulator frameGapsPerSecondAccumulator = new StatisticalValueAccumulator();
        /// <summary>
        /// Started at construction and restarted by Reset, so Lifetime is the time since the last
        /// reset.
        /// </summary>
        private readonly System.Diagnostics.Stopwatch stopwatch = System.Diagnostics.Stopwatch.StartNew();

        private SmoothVelocityCalculator goodFramesPerSecondCalculator;
        private SmoothVelocityCalculator badFramesPerSecondCalculator;
        private SmoothVelocityCalculator frameGapsPerSecondCalculator;
        private readonly SmoothValueCalculator backgroundAreaCalculator;

        #endregion

        #region constructors

        public VideoSourceStatistics(
            double beta = DEFAULT_BETA,
            int windowSize = DEFAULT_WINDOW_SIZE,
            int warmUpSize = DEFAULT_WARM_UP_SIZE,
            double expectedFps = 0.0,
            double backgroundBeta = DEFAULT_BETA,
            double lowBackgroundThreshold = DEFAULT_LOW_BACKGROUND_THRESHOLD)
        {
            this.lowBackgroundThreshold = lowBackgroundThreshold;

            this.goodFramesPerSecondCalculator = new SmoothVelocityCalculator(beta, windowSize, warmUpSize);
            // The bad-frame and gap calculators are built with one tenth of the beta used for the
            // good-frame rate.
            this.badFramesPerSecondCalculator = new SmoothVelocityCalculator(beta / 10, windowSize, warmUpSize);
            this.frameGapsPerSecondCalculator = new SmoothVelocityCalculator(beta / 10, windowSize, warmUpSize);
            this.backgroundAreaCalculator = new SmoothValueCalculator(backgroundBeta, 1);
            // Reset seeds the initial rates, so it has to run after the calculators exist.
            this.Reset(expectedFps);
        }

        #endregion

        #region properties

        /// <summary>
        /// Value of about 30/sec for video with 30 fps.
        /// </summary>
        public float CurrentFramesPerSecond => this.currentGoodFramesPerSecond;

        /// <summary>
        /// Value of about 0/sec if all frames are good ones.
        /// </summary>
        public float CurrentFrameGapsPerSecond => this.currentFrameGapsPerSecond;

        /// <summary>
        /// Value of about 0/sec if all frames are good ones.
        /// </summary>
        public float CurrentBadFramesPerSecond => this.currentBadFramesPerSecond;

        /// <summary>
        /// Average value of background area in percent
        /// </summary>
        public float? CurrentBackgroundArea
        {
            get
            {
                // Null until the background calculator reports it is warmed up.
                lock (this.syncRoot)
                    return !this.backgroundAreaCalculator.IsWarmedUp ? default(float?) : ((float)this.backgroundAreaCalculator.SmoothValue);
            }
        }

        public double LowBackgroundThreshold => this.lowBackgroundThreshold;

        public int TotalBadFrames => this.totalBadFrames;

        public int TotalFrameGaps => this.totalFrameGaps;

        public int LongestBadFramesSegment => this.longestBadFramesSegment;

        public int LongestFrameGap => this.longestFrameGap;

        public StatisticalValue FramesPerSecond
        {
            get
            {
                // Accumulators are not volatile, so the snapshot is read under the lock.
                lock (this.syncRoot)
                    return this.goodFramesPerSecondAccumulator.CurrentValue;
            }
        }

        public StatisticalValue FrameGapsPerSecond
        {
            get
            {
                lock (this.syncRoot)
                    return this.frameGapsPerSecondAccumulator.CurrentValue;
            }
        }

        public StatisticalValue BadFramesPerSecond
        {
            get
            {
                lock (this.syncRoot)
                    return this.badFramesPerSecondAccumulator.CurrentValue;
            }
        }

        public TimeSpan Lifetime
        {
            get
            {
                lock (this.syncRoot)
                    return this.stopwatch.Elapsed;
            }
        }

        #endregion

        #region methods

        public void Reset(double expectedFps)
        {
            lock (this.syncRoot)
            {
                this.totalGoodFrames = 0;
                this.totalBadFrames = 0;
                this.totalFrameGaps = 0;

                // The seeded rate drives gap detection in RegisterGoodFrame until the good-frame
                // calculator warms up. With 0, no time-based gaps are found until then.
                this.currentGoodFramesPerSecond = (float)expectedFps;
                this.currentBadFramesPerSecond = 0;
                this.currentFrameGapsPerSecond = 0;

                this.currentBadFramesSegment = 0;

                this.goodFramesPerSecondCalculator.Reset(expectedFps);
                this.badFramesPerSecondCalculator.Reset(0);
                this.frameGapsPerSecondCalculator.Reset(0);

                this.goodFramesPerSecondAccumulator.Reset();
                this.badFramesPerSecondAccumulator.Reset();
                this.frameGapsPerSecondAccumulator.Reset();

                this.lastGoodFrameTimeMilliseconds = 0;
                this.lastGoodFrameNumber = null;

                // ResetBackgroundArea takes the same lock again; this is allowed because Monitor
                // locks are reentrant.
                this.ResetBackgroundArea();

                this.stopwatch.Restart();
            }
        }

        public void ResetBackgroundArea()
        {
            lock (this.syncRoot)
                this.backgroundAreaCalculator.Reset();
        }

        /// <summary>
        /// Records one delivered frame, closes any bad run, and estimates missed frames from timing
        /// and, when given, frame numbers. It then updates all three smoothed rates and, after
        /// warm-up, their statistics.
        /// </summary>
        public void RegisterGoodFrame(long timeMilliseconds, long? frameNumber)
        {
            lock (this.syncRoot)
            {
                this.totalGoodFrames++;

                if (this.currentBadFramesSegment > this.longestBadFramesSegment)
                    this.longestBadFramesSegment = this.currentBadFramesSegment;

                this.currentBadFramesSegment = 0;

                // The expected interval in milliseconds is derived from this rate below.
                var expectedFramesPerSecond = this.currentGoodFramesPerSecond;

                int? frameGaps = null;

                // A time-based gap estimate needs a positive expected rate; otherwise frameGaps
                // stays null here.
                if (expectedFramesPerSecond > float.Epsilon)
                {
                    var actualIntervalMilliseconds = timeMilliseconds - this.lastGoodFrameTimeMilliseconds;
                    var interval = 1000 / expectedFramesPerSecond;

                    // An interval longer than 1.6 expected intervals counts as a gap. At 30 fps
                    // the interval is 33.3 ms, so 100 ms gives round((100 - 33.3) / 33.3) = 2
                    // missed frames, while 50 ms gives 0.
                    if (actualIntervalMilliseconds > 16f * interval / 10f)
                        frameGaps = (int)Math.Round(((double)actualIntervalMilliseconds - interval) / interval);
                    else
                        frameGaps = 0;
                }

                if (frameNumber != null)
                {
                    // Numbers 10 then 14 mean 3 missing frames. When timing gave a figure too, the
                    // smaller one wins, so timing 2 and numbers 3 give 2. A repeated or decreasing
                    // number leaves the timing estimate unchanged.
                    if (this.lastGoodFrameNumber != null)
                    {
                        var frameNumberDifference = frameNumber.Value - this.lastGoodFrameNumber.Value;
                        if (frameNumberDifference > 0)
                        {
                            var actualGaps = (int)(frameNumberDifference - 1);
                            frameGaps = frameGaps != null ? Math.Min(actualGaps, frameGaps.Value) : actualGaps;
                        }
                    }

                    this.lastGoodFrameNumber = frameNumber.Value;
                }

                // Gaps are computed from the first frame but added to the totals only once the
                // good-frame calculator is warmed up.
                if (frameGaps != null && frameGaps.Value > 0 && this.goodFramesPerSecondCalculator.IsWarmedUp)
                {
                    this.totalFrameGaps += frameGaps.Value;

                    if (frameGaps.Value > this.longestFrameGap)
                        this.longestFrameGap = frameGaps.Value;
                }

                this.lastGoodFrameTimeMilliseconds = timeMilliseconds;

                // Each calculator receives a running total with the time in seconds, and its
                // velocity is the per-second rate. Bad-frame and gap rates change only here, so
                // they stay the same while no good frames arrive.
                this.currentGoodFramesPerSecond = UpdateVelocity(this.currentGoodFramesPerSecond, this.goodFramesPerSecondCalculator, this.totalGoodFrames, timeMilliseconds);
                this.currentBadFramesPerSecond = UpdateVelocity(this.currentBadFramesPerSecond, this.badFramesPerSecondCalculator, this.totalBadFrames, timeMilliseconds);
                this.currentFrameGapsPerSecond = UpdateVelocity(this.currentFrameGapsPerSecond, this.frameGapsPerSecondCalculator, this.totalFrameGaps, timeMilliseconds);

                // Statistics start only after more than WarmUpSize good frames, for example from
                // the 31st frame with the default of 30.
                if (this.totalGoodFrames > this.goodFramesPerSecondCalculator.WarmUpSize)
                {
                    this.goodFramesPerSecondAccumulator.AddMeasurement(this.currentGoodFramesPerSecond);
                    this.badFramesPerSecondAccumulator.AddMeasurement(this.currentBadFramesPerSecond);
                    this.frameGapsPerSecondAccumulator.AddMeasurement(this.currentFrameGapsPerSecond);
                }
            }
        }

        /// <summary>
        /// Returns initialValue until the calculator is warmed up, then the smoothed velocity
        /// rounded to one decimal; for example, 29.96 becomes 30.0.
        /// </summary>
        private static float UpdateVelocity(float initialValue, SmoothVelocityCalculator calculator, double value, long timeMilliseconds)
        {
            calculator.RegisterValue(value, 0.001 * timeMilliseconds);
            return !calculator.IsWarmedUp ? initialValue : (float)Math.Round(calculator.SmoothVelocity, 1);
        }

        public void RegisterBadFrame()
        {
            lock (this.syncRoot)
            {
                // Bad frames are counted only while a positive rate is known and the good-frame
                // calculator is warmed up; earlier bad frames change neither the totals nor the
                // current run.
                if (this.currentGoodFramesPerSecond > float.Epsilon && this.goodFramesPerSecondCalculator.IsWarmedUp)
                {
                    this.currentBadFramesSegment++;
                    this.totalBadFrames++;
                }
            }
        }

        /// <summary>
        /// Feeds one background area sample to the smoother behind CurrentBackgroundArea.
        /// </summary>
        public void RegisterBackgroundArea(double value)
        {
            lock (this.syncRoot)
                this.backgroundAreaCalculator.RegisterValue(value);
        }

        #endregion
    }
}
