using System;
using zalleLixMath;

namespace cymeRo.Recorder
{
  /// <summary>
  /// Tracks a video source's good frames, bad frames and missing-frame gaps. All changes happen
  /// under syncRoot, which the volatile fields let the scalar properties read without locking. Each
  /// good frame updates the smoothed rates, and once the warm-up count is passed it also feeds the
  /// accumulators.
  /// </summary>
  class VideoSourceStatistics : IVideoSourceStatistics
  {
    public const double DEFAULT_BETA          = 0.1;
    public const int    DEFAULT_WINDOW_SIZE   = 300;
    public const int    DEFAULT_WARM_UP_SIZE  = 30;


    readonly object syncRoot = new object();

    private long lastGoodFrameTimeMilliseconds;

    volatile int  totalGoodFrames;
    volatile int  totalBadFrames;
    volatile int  totalFrameGaps;

    volatile int  longestBadFramesSegment;
    volatile int  longestFrameGap;

    volatile float currentGoodFramesPerSecond;
    volatile float currentBadFramesPerSecond;
    volatile float currentFrameGapsPerSecond;

    int currentBadFramesSegment;

    readonly StatisticalValueAccumulator goodFramesPerSecondAccumulator = new StatisticalValueAccumulator( );
    readonly StatisticalValueAccumulator badFramesPerSecondAccumulator  = new StatisticalValueAccumulator( );
    readonly StatisticalValueAccumulator frameGapsPerSecondAccumulator  = new StatisticalValueAccumulator( );

    private SmoothVelocityCalculator goodFramesPerSecondCalculator;
    private SmoothVelocityCalculator badFramesPerSecondCalculator;
    private SmoothVelocityCalculator frameGapsPerSecondCalculator;
    private long? lastGoodFrameNumber;


    public VideoSourceStatistics( double beta = DEFAULT_BETA, int windowSize = DEFAULT_WINDOW_SIZE, int warmUpSize = DEFAULT_WARM_UP_SIZE, double expectedFps = 0.0  )
    {
      goodFramesPerSecondCalculator = new SmoothVelocityCalculator( beta, windowSize, warmUpSize );
      // The bad-frame and gap calculators get a tenth of beta, so the default 0.1 becomes 0.01 for
      // them.
      badFramesPerSecondCalculator = new SmoothVelocityCalculator( beta / 10, windowSize, warmUpSize );
      frameGapsPerSecondCalculator = new SmoothVelocityCalculator( beta / 10, windowSize, warmUpSize );

      // Reset seeds the good-frame rate with expectedFps. With the default 0, time-based gap
      // detection stays off until the good-frame calculator has warmed up and reports a rate.
      Reset( expectedFps );
    }

    public float CurrentFramesPerSecond
    {
      get { return currentGoodFramesPerSecond; }
    }

    public float CurrentFrameGapsPerSecond
    {
      get { return currentFrameGapsPerSecond; }
    }

    public float CurrentBadFramesPerSecond
    {
      get { return currentBadFramesPerSecond; }
    }

    public int TotalBadFrames
    {
      get { return totalBadFrames; }
    }

    public int TotalFrameGaps
    {
      get { return totalFrameGaps; }
    }

    public int LongestBadFramesSegment
    {
      get { return longestBadFramesSegment; }
    }

    public int LongestFrameGap
    {
      get { return longestFrameGap; }
    }

    /// <summary>
    /// The accumulators are not volatile, so these reads take the same lock that RegisterGoodFrame
    /// uses to write them.
    /// </summary>
    public StatisticalValue FramesPerSecond
    {
      get
      {
        lock ( syncRoot )
        {
          return goodFramesPerSecondAccumulator.CurrentValue;
        }
      }
    }

    public StatisticalValue FrameGapsPerSecond
    {
      get
      {
        lock ( syncRoot )
        {
          return frameGapsPerSecondAccumulator.CurrentValue;
        }
      }
    }

    public StatisticalValue BadFramesPerSecond
    {
      get
      {
        lock ( syncRoot )
        {
          return badFramesPerSecondAccumulator.CurrentValue;
        }
      }
    }

    internal void Reset( double expectedFps )
    {
      lock ( syncRoot )
      {
        totalGoodFrames                = 0;
        totalBadFrames                 = 0;
        totalFrameGaps                 = 0;
        
        currentGoodFramesPerSecond     = (float) expectedFps;
        currentBadFramesPerSecond      = 0;
        currentFrameGapsPerSecond      = 0;
        
        currentBadFramesSegment        = 0;

        goodFramesPerSecondCalculator.Reset( expectedFps );
        badFramesPerSecondCalculator.Reset( 0.0 );
        frameGapsPerSecondCalculator.Reset( 0.0 );

        goodFramesPerSecondAccumulator.Reset( );
        badFramesPerSecondAccumulator.Reset( );
        frameGapsPerSecondAccumulator.Reset( );

        lastGoodFrameTimeMilliseconds  = 0;
        // With no previous number, the first frame after a reset cannot produce a frame-number
        // gap.
        lastGoodFrameNumber            = null;
      }
    }

    internal void RegisterGoodFrame( long timeMilliseconds, long? frameNumber )
    {
      lock ( syncRoot )
      {
        totalGoodFrames++;

        // A good frame ends any run of bad frames, so the run length is compared with the longest
        // seen before it is cleared.
        if ( currentBadFramesSegment > longestBadFramesSegment )
        {
          longestBadFramesSegment          = currentBadFramesSegment;
        }

        currentBadFramesSegment            = 0;

        float framesPerSecond              = currentGoodFramesPerSecond;

        int? gapMagnitude                      = null;

        // A gap is estimated from time only when a positive rate is known. Otherwise gapMagnitude
        // stays null unless a frame number supplies one.
        if ( framesPerSecond > Single.Epsilon )
        {
          long timeSincePreviousGoodFrame    = timeMilliseconds - lastGoodFrameTimeMilliseconds;

          float maxAllowedIdleTime           = 1000.0f / framesPerSecond;

          // The gap threshold is 1.6 frame intervals. At 25 fps the interval is 40 ms and the
          // threshold is 64 ms, and a 200 ms pause gives round((200 - 40) / 40) = 4 missing
          // frames.
          if ( timeSincePreviousGoodFrame > 16.0f * maxAllowedIdleTime / 10.0f )
          {
            gapMagnitude = (int) Math.Round( ( (double) timeSincePreviousGoodFrame - maxAllowedIdleTime ) / maxAllowedIdleTime );
          }
          else
          {
            gapMagnitude = 0;
          }
        }

        if ( frameNumber != null )
        {
          if ( lastGoodFrameNumber != null )
          {
            // Frame numbers 10 then 13 give a gap of 3, which means 2 missing frames. When a time
            // estimate also exists, the smaller of the two is kept.
            long frameGap             = frameNumber.Value - lastGoodFrameNumber.Value;
            
            // A repeated or backward frame number leaves the time-based estimate unchanged, but it
            // still becomes the new last number.
            if ( frameGap > 0 )
            {
              int gapMagnitudeInFrames  = (int) ( frameGap - 1 );

              gapMagnitude              = gapMagnitude != null ? 
                Math.Min( gapMagnitudeInFrames, gapMagnitude.Value ) : 
                gapMagnitudeInFrames;
            }
          }

          lastGoodFrameNumber = frameNumber.Value;
        }

        // Gaps are counted only after warm-up. This also keeps out the first frame after a reset,
        // whose time is measured from 0 and could otherwise look like a huge gap.
        if ( gapMagnitude != null && gapMagnitude.Value > 0 && goodFramesPerSecondCalculator.IsWarmedUp )
        {
          totalFrameGaps += gapMagnitude.Value;

          if ( gapMagnitude.Value > longestFrameGap )
          {
            longestFrameGap = gapMagnitude.Value;
          }
        }

        lastGoodFrameTimeMilliseconds    = timeMilliseconds;

        // Each cumulative total is given to its calculator as a position, so the smoothed velocity
        // is a count per second. The bad-frame and gap rates only move when a good frame arrives.
        currentGoodFramesPerSecond       = UpdateVelocity( currentGoodFramesPerSecond, goodFramesPerSecondCalculator, totalGoodFrames, timeMilliseconds );
        currentBadFramesPerSecond        = UpdateVelocity( currentBadFramesPerSecond, badFramesPerSecondCalculator,   totalBadFrames , timeMilliseconds );
        currentFrameGapsPerSecond        = UpdateVelocity( currentFrameGapsPerSecond, frameGapsPerSecondCalculator,   totalFrameGaps , timeMilliseconds );

        // Accumulators receive values only once totalGoodFrames exceeds the calculator's
        // WarmUpSize, which keeps the early rates out of them.
        if ( totalGoodFrames > goodFramesPerSecondCalculator.WarmUpSize )
        {
          goodFramesPerSecondAccumulator.AddMeasurement( currentGoodFramesPerSecond );
          badFramesPerSecondAccumulator.AddMeasurement( currentBadFramesPerSecond );
          frameGapsPerSecondAccumulator.AddMeasurement( currentFrameGapsPerSecond );
        }
      }
    }

    /// <summary>
    /// Converts milliseconds to seconds for the calculator. It returns the caller's previous value
    /// until warm-up, then the smoothed velocity rounded to one decimal, so 24.97 becomes 25.0.
    /// </summary>
    private static float UpdateVelocity( float initialValue, SmoothVelocityCalculator calculator, double value, long timeMilliseconds )
    {
      calculator.RegisterValue( value, 0.001 * timeMilliseconds );

      if ( ! calculator.IsWarmedUp )
      {
        return initialValue;
      }

      return (float) Math.Round( calculator.SmoothVelocity, 1 );
    }

    internal void RegisterBadFrame( )
    {
      lock ( syncRoot )
      {
        // Bad frames are ignored until a rate exists and the good-frame calculator has warmed up.
        // Ignored frames count neither toward the total nor toward the current run.
        if ( currentGoodFramesPerSecond > Single.Epsilon && goodFramesPerSecondCalculator.IsWarmedUp )
        {
          currentBadFramesSegment++;
          totalBadFrames++;
        }
      }
    }
  }
}
