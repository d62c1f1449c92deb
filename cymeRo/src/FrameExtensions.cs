/*
 * Helpers that choose which stream of a recording to take timing from and build a per-frame,
 * per-channel timestamp table. The preferred stream is the first depth stream, else the first
 * color stream, and its frame list size gives the channel count. BuildInterpolatedTimes steps
 * through every frame with IsFrameAvailable and reads timestamps. It then fills leading gaps
 * backwards from the first known time using the frame rate, and finally calls IsFrameAvailable
 * again with the value saved from GetSampleCount.
 */
using System;
using System.Linq;

internal static class FrameExtensions
{
    public static int FindPreferredStreamIndex(this IRecordingInfo recording)
    {
        int depthIndex = recording.FindStreamIndex(SensorType.Depth);
        if (depthIndex >= 0)
        {
            return depthIndex;
        }
        int colorIndex = recording.FindStreamIndex(SensorType.Color);
        if (colorIndex >= 0)
        {
            return colorIndex;
        }
        return -1;
    }

    /// <summary>
    /// Linear scan returning the first entry whose GetFrameInfo equals sensorType, or -1 when none
    /// matches or the list is empty.
    /// </summary>
    public static int FindStreamIndex(this IRecordingInfo recording, SensorType sensorType)
    {
        int lastIndex = recording.GetFrameEntries().Count - 1;
        int i = 0;
        while (true)
        {
            int current = i;
            int last = lastIndex;
            if (current <= last)
            {
                if (recording.GetFrameEntries()[i].GetFrameInfo() == sensorType)
                {
                    break;
                }
                i++;
                continue;
            }
            return -1;
        }
        return i;
    }

    /// <summary>
    /// Returns zero when the recording has neither a depth nor a color stream.
    /// </summary>
    public static int GetPreferredChannelCount(this IRecordingInfo recording)
    {
        int streamIndex = recording.FindPreferredStreamIndex();
        if (streamIndex < 0)
        {
            return 0;
        }
        return recording.GetFrameEntries()[streamIndex].GetFrameList().Count;
    }

    /// <summary>
    /// An empty pair counts as constant. Otherwise every byte of both secondary and primary must
    /// lie within 2 of the first secondary byte: with reference 100, values 98 to 102 pass and a
    /// single 103 returns false.
    /// </summary>
    public static bool IsNearlyConstant(this PixelBufferPair pair)
    {
        if (pair.IsEmpty())
        {
            return true;
        }
        byte reference = pair.secondary.First();
        return pair.secondary.All((byte value) => (uint)Math.Abs(value - reference) <= 2u) && pair.primary.All((byte value) => (uint)Math.Abs(value - reference) <= 2u);
    }

    /// <summary>
    /// Returns null for a null source or as soon as shouldContinue returns false for a frame.
    /// Returns an empty 0 by 0 array when there is no preferred stream or no channels. Frames that
    /// are not available keep null entries.
    /// </summary>
    public static TimeSpan?[,] BuildInterpolatedTimes(this IFrameSource source, Func<int, bool> shouldContinue)
    {
        TimeSpan?[,] result;
        if (source == null)
        {
            result = null;
        }
        else
        {
            int streamIndex = source.GetRecordingInfo().FindPreferredStreamIndex();
            int channelCount = source.GetRecordingInfo().GetPreferredChannelCount();
            if (streamIndex >= 0 && channelCount != 0)
            {
                int savedFrame = source.GetFrameData().GetSampleCount();
                try
                {
                    TimeSpan?[,] times = new TimeSpan?[source.FrameCount, channelCount];
                    for (int i = 0; i < source.FrameCount; i++)
                    {
                        if (source.IsFrameAvailable(i))
                        {
                            for (int j = 0; j < channelCount; j++)
                            {
                                times[i, j] = source.GetFrameData().GetTimestamp(streamIndex, j);
                            }
                        }
                        if (shouldContinue != null && !shouldContinue(i))
                        {
                            result = null;
                            return result;
                        }
                    }
                    if (source.FrameCount > 1)
                    {
                        for (int k = 0; k < channelCount; k++)
                        {
                            // A channel is back-filled only when frame 0 lacks a time and the last
                            // frame has one, so the scan below always stops at a known entry.
                            if (!times[0, k].HasValue && times[source.FrameCount - 1, k].HasValue)
                            {
                                int firstKnown = 0;
                                while (!times[firstKnown, k].HasValue)
                                {
                                    firstKnown++;
                                }
                                TimeSpan firstTime = times[firstKnown, k].Value;
                                double fPS = source.GetRecordingInfo().FramesPerSecond;
                                // 4.9E-324 is the smallest positive double, so this skips only
                                // zero, negative or NaN frame rates.
                                if (fPS > 4.9E-324)
                                {
                                    for (int l = 0; l < firstKnown; l++)
                                    {
                                        // Each earlier frame steps back one frame period per
                                        // position. With the first known time 2.0 s at frame 3 and
                                        // 30 fps, frame 0 gets 2.0 - 3/30 = 1.9 s.
                                        times[l, k] = new TimeSpan?(firstTime - cytaRia.TimeSpanHelper.FromSecondsPrecise((firstKnown - l) / fPS));
                                    }
                                }
                            }
                        }
                    }
                    result = times;
                }
                finally
                {
                    // Runs on the early return and on exceptions as well as on success.
                    source.IsFrameAvailable(savedFrame);
                }
                return result;
            }
            result = new TimeSpan?[0, 0];
        }
        return result;
    }
}
