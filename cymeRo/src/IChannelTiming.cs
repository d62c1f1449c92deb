/*
 * Reports per-index timestamps, average and peak rates, and overall frame and dropped-frame
 * counts.
 */
using System;

internal interface IChannelTiming
{
    TimeSpan GetTimestamp(int index);
    int GetFrameCount();
    int GetDroppedCount();
    double GetAverageRate(int index);
    double GetPeakRate(int index);
}
