/*
 * Converts FFmpeg rationals, timestamps and C strings to managed values.
 */
using System;
using FFmpeg.AutoGen;
using cytaRia;

internal static class FFmpegUtils
{
    public static double ToDouble(AVRational rational)
    {
        // A zero denominator yields 1e-6, not a division by zero.
        return rational.den != 0 ? rational.num / ((double)rational.den) : 1e-6;
    }

    public static TimeSpan ToTimeSpan(long framePts, AVRational ratio, TimeSpan lastFrameTime)
    {
        // Missing timestamps reuse lastFrameTime; pts 90 at 1/30 gives 3 seconds.
        return framePts == ffmpeg.AV_NOPTS_VALUE ? lastFrameTime : TimeSpanHelper.FromSecondsPrecise(framePts * ToDouble(ratio));
    }

    public unsafe static String PtrToString(byte* x)
    {
        return (IntPtr)x != IntPtr.Zero ? new string((sbyte*)x) : null;
    }

}
