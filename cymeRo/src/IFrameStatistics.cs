using zalleLixMath;

internal interface IFrameStatistics
{
    /// <summary>
    /// Rates per second; the totals count over the whole stream.
    /// </summary>
    StatisticalValue FramesPerSecond { get; }
    StatisticalValue BadFramesPerSecond { get; }
    StatisticalValue FrameGapsPerSecond { get; }
    int LongestBadFramesSegment { get; }
    int GetLongestFrameGap();
    int TotalBadFrames { get; }
    int TotalFrameGaps { get; }
    /// <summary>
    /// Histogram of frame gaps grouped by gap length.
    /// </summary>
    int[] GetFrameGapHistogram();
}
