/*
 * Holds preallocated frame buffers for a compound video mode in five groups: primary and secondary
 * video channels, per-actor channels, an optional single scratch buffer and an optional extra
 * group. Callers fill buffers by copying bytes, by letting a transform write in place, or by
 * appending to the scratch buffer. Readiness checks and duration queries look only at non-empty
 * buffers, meaning a valid length above zero. Durations are cached in nullable fields; each write
 * to the primary or secondary group clears that group's cache, and Refresh empties every buffer
 * and clears all caches.
 */
using cymeRo.Base.VideoSource;
using System;
using System.Collections.Generic;
using System.Linq;

internal sealed class CompoundVideoBuffers : IActorDataProvider, IRefreshable2
{
    public delegate int BufferTransform(byte[] buffer);

    private readonly FrameBuffer[] primaryFrames;

    private readonly FrameBuffer[] secondaryFrames;

    private readonly FrameBuffer[] channelFrames;

    private readonly FrameBuffer scratchFrame;

    private readonly FrameBuffer[] optionalFrames;

    /// <summary>
    /// Enumerated as a sequence of VideoMode entries, one primary buffer and possibly one secondary
    /// buffer per entry.
    /// </summary>
    public readonly CompoundVideoMode Mode;

    private TimeSpan? primaryDuration;

    private TimeSpan? primaryAverageDuration;

    private TimeSpan? secondaryDuration;

    public CompoundVideoBuffers(CompoundVideoMode mode, IEnumerable<int> channelSizes, int scratchSize, IEnumerable<int> optionalSizes, IEnumerable<int> reservedSizes = null)
    {
        Mode = mode;
        // Each buffer gets twice the channel's data size, leaving headroom over one frame.
        primaryFrames = FrameBuffer.CreateArray(Enumerable.Select(mode, (VideoMode videoMode) => videoMode.PrimaryChannelDescriptor.DataSizeInBytes * 2));
        if (mode.HasSecondaryChannel)
        {
            secondaryFrames = FrameBuffer.CreateArray(Enumerable.Select(mode, (VideoMode videoMode) => videoMode.SecondaryChannelDescriptor.DataSizeInBytes * 2));
        }
        else
        {
            // With no secondary channel this array is empty, so IsVideoReady depends only on the
            // primary frames, because All over an empty sequence is true.
            secondaryFrames = new FrameBuffer[0];
        }
        channelFrames = FrameBuffer.CreateArray(channelSizes);
        // When optionalSizes is null the field stays null and GetSkeletonTakes returns null.
        if (optionalSizes != null)
        {
            optionalFrames = FrameBuffer.CreateArray(optionalSizes);
        }
        if (scratchSize > 0)
        {
            scratchFrame = new FrameBuffer(0, scratchSize);
        }
        // Starts every buffer empty with all duration caches cleared.
        Refresh();
    }

    public FrameBuffer[] GetHeightData()
    {
        return primaryFrames;
    }

    public FrameBuffer[] GetTPoseData()
    {
        return secondaryFrames;
    }

    public FrameBuffer[] GetTakes()
    {
        return channelFrames;
    }

    public FrameBuffer GetFirstTake()
    {
        return scratchFrame;
    }

    public FrameBuffer[] GetSkeletonTakes()
    {
        return optionalFrames;
    }

    public int GetActorCount()
    {
        return channelFrames.Length;
    }

    /// <summary>
    /// The index selects a buffer within the chosen group. The buffer must hold at least length
    /// bytes or the block copy throws.
    /// </summary>
    public void WriteFrame(bool primary, int index, byte[] data, int length, TimeSpan timestamp)
    {
        Store((primary ? primaryFrames : secondaryFrames)[index], data, length, timestamp);
        if (primary)
        {
            // Clearing the cache makes the next duration query recompute from the new timestamps.
            primaryDuration = default;
            primaryAverageDuration = default;
        }
        else
        {
            secondaryDuration = default;
        }
    }

    public void TransformOptionalFrame(int index, BufferTransform transform, TimeSpan timestamp)
    {
        Store(optionalFrames[index], transform, timestamp);
    }

    /// <summary>
    /// Copies from this instance's buffer at the given index into the same group and index of the
    /// other instance.
    /// </summary>
    public void CopyFrameFrom(CompoundVideoBuffers other, bool primary, int index)
    {
        FrameBuffer source = (primary ? primaryFrames : secondaryFrames)[index];
        FrameBuffer target = (primary ? other.primaryFrames : other.secondaryFrames)[index];
        CopyFrame(source, target);
    }

    public bool HasFrameData(bool primary, int index)
    {
        FrameBuffer[] source = primary ? primaryFrames : secondaryFrames;
        return !IsEmpty(source[index]);
    }

    public void TransformChannelFrame(int index, BufferTransform transform, TimeSpan timestamp)
    {
        Store(channelFrames[index], transform, timestamp);
    }

    public void AppendScratch(byte[] data, int length, TimeSpan timestamp)
    {
        if (scratchFrame != null)
        {
            Append(scratchFrame, data, length, timestamp);
        }
    }

    public bool ArePrimaryFramesReady()
    {
        return Enumerable.All(primaryFrames, (FrameBuffer frame) => !IsEmpty(frame));
    }

    public bool IsVideoReady
    {
        get
        {
            if (ArePrimaryFramesReady())
            {
                return Enumerable.All(secondaryFrames, (FrameBuffer frame) => !IsEmpty(frame));
            }
            return false;
        }
    }

    public void Refresh()
    {
        Array.ForEach(primaryFrames, delegate(FrameBuffer frame)
        {
            frame.Reset();
        });
        Array.ForEach(secondaryFrames, delegate(FrameBuffer frame)
        {
            frame.Reset();
        });
        Array.ForEach(channelFrames, delegate(FrameBuffer frame)
        {
            frame.Reset();
        });
        if (scratchFrame != null)
        {
            scratchFrame.Reset();
        }
        // Skips the reset when no optional sizes were given or the array has no items.
        if (optionalFrames != null && CollectionHelpers.ArrayHasItems(optionalFrames))
        {
            Array.ForEach(optionalFrames, delegate(FrameBuffer frame)
            {
                frame.Reset();
            });
        }
        primaryDuration = default(TimeSpan?);
        primaryAverageDuration = default(TimeSpan?);
        secondaryDuration = default(TimeSpan?);
    }

    /// <summary>
    /// The result is the spread between the latest and earliest timestamps of the non-empty primary
    /// frames. For example, timestamps of 10 s, 12 s and 15 s give 5 s. With no data the result is
    /// zero.
    /// </summary>
    public TimeSpan GetPrimaryDuration()
    {
        if (!primaryDuration.HasValue)
        {
            IEnumerable<FrameBuffer> source = Enumerable.Where(primaryFrames, (FrameBuffer frame) => !IsEmpty(frame));
            if (!Enumerable.Any(source))
            {
                primaryDuration = TimeSpan.Zero;
            }
            else
            {
                primaryDuration = Enumerable.Max(source, (FrameBuffer frame) => frame.GetTimestamp()) - Enumerable.Min(source, (FrameBuffer frame) => frame.GetTimestamp());
            }
        }
        return primaryDuration.Value;
    }

    /// <summary>
    /// The result is the mean timestamp, rounded to whole ticks. For example, 10 s and 11 s give
    /// 10.5 s. With no data the result is TimeSpan.MinValue, not zero.
    /// </summary>
    public TimeSpan GetPrimaryAverageDuration()
    {
        if (!primaryAverageDuration.HasValue)
        {
            IEnumerable<FrameBuffer> source = Enumerable.Where(primaryFrames, (FrameBuffer frame) => !IsEmpty(frame));
            if (!Enumerable.Any(source))
            {
                primaryAverageDuration = TimeSpan.MinValue;
            }
            else
            {
                primaryAverageDuration = new TimeSpan((long)Math.Round(Enumerable.Average(source, (FrameBuffer frame) => frame.GetTimestamp().Ticks)));
            }
        }
        return primaryAverageDuration.Value;
    }

    public TimeSpan GetSecondaryDuration()
    {
        if (!secondaryDuration.HasValue)
        {
            IEnumerable<FrameBuffer> source = Enumerable.Where(secondaryFrames, (FrameBuffer frame) => !IsEmpty(frame));
            if (!Enumerable.Any(source))
            {
                secondaryDuration = TimeSpan.Zero;
            }
            else
            {
                secondaryDuration = Enumerable.Max(source, (FrameBuffer frame) => frame.GetTimestamp()) - Enumerable.Min(source, (FrameBuffer frame) => frame.GetTimestamp());
            }
        }
        return secondaryDuration.Value;
    }

    private static bool IsEmpty(FrameBuffer frame)
    {
        // A frame stored with length 0 counts as empty, just as one that was never written.
        return frame.GetValidLength() == 0;
    }

    private static void Store(FrameBuffer frame, byte[] data, int length, TimeSpan timestamp)
    {
        Buffer.BlockCopy(data, 0, frame.GetData(), 0, length);
        frame.SetValidLength(length);
        frame.SetTimestamp(timestamp);
    }

    private static void Store(FrameBuffer frame, BufferTransform transform, TimeSpan timestamp)
    {
        // The transform writes directly into the frame's backing array, and its return value
        // becomes the valid length.
        frame.SetValidLength(transform(frame.GetData()));
        frame.SetTimestamp(timestamp);
    }

    private static void Append(FrameBuffer frame, byte[] data, int length, TimeSpan timestamp)
    {
        // Data that would overflow the capacity is dropped whole, and the timestamp is left
        // unchanged. For example, with a capacity of 100 and 60 bytes held, a 50-byte append is
        // ignored.
        if (frame.GetValidLength() + length <= frame.GetData().Length)
        {
            Buffer.BlockCopy(data, 0, frame.GetData(), frame.GetValidLength(), length);
            frame.SetValidLength(frame.GetValidLength() + length);
            frame.SetTimestamp(timestamp);
        }
    }

    private static void CopyFrame(FrameBuffer source, FrameBuffer target)
    {
        // Only the valid prefix is copied. The target must be at least that long.
        Buffer.BlockCopy(source.GetData(), 0, target.GetData(), 0, source.GetValidLength());
        target.SetValidLength(source.GetValidLength());
        target.SetTimestamp(source.GetTimestamp());
    }
}
