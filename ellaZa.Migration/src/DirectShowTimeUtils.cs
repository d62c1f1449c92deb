/*
 * Converts between DirectShow positions, frame counts and frame rates. Positions are either frame
 * numbers or reference time in 100-nanosecond units.
 */
using System;

namespace ellaZa.Migration
{
    public static class DirectShowTimeUtils
    {
        private const decimal TIME_UNITS_PER_SECOND = 10000000M;

        public static int DurationToFrameCount(long durationInFrames)
        {
            // Example: a duration of 300 frames gives 299; a duration of 0 or 1 gives 1.
            return (int)Math.Max(1, durationInFrames - 1);
        }

        public static int DurationToFrameCount(long durationInTimeUnits, long timeUnitsPerFrame)
        {
            // Integer division drops any partial frame, and a zero timeUnitsPerFrame throws
            // DivideByZeroException.
            return (int)(durationInTimeUnits / timeUnitsPerFrame);
        }

        public static long FrameIndexToPosition(int frameIndex, long timeUnitsPerFrame)
        {
            return timeUnitsPerFrame * frameIndex;
        }

        public static decimal TimePerFrameToFrameRate(long timeUnitsPerFrame)
        {
            // Example: 333333 units per frame gives 10000000 / 333333 ≈ 30.00003, which rounds to
            // 30.
            return Math.Round(TIME_UNITS_PER_SECOND / timeUnitsPerFrame);
        }
    }
}
