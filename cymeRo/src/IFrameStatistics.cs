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
    /// Luminance of each frame, in frame order.
    /// </summary>
    int[] GetLuminanceByFrame();
}
