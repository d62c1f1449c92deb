/*
 * Holds a fixed number of buffered frames as a timestamp array plus two segmented arrays, one of
 * Float4Block tags and one of payload bytes, addressed by frame index, together with a validity
 * flag. Reset and CopyTo act on the flag and all three stores together, and ReadSkeletonFrame
 * turns one frame's payload slice into a Kinect2 skeleton frame.
 */
using System;
using zalleLixSkeletonModels;
using zalleLixSkeletonModels.Kinect2;

internal sealed class FrameBuffer3
{
    private bool m_isValid;
    public readonly TimeSpan[] Timestamps;
    public readonly SegmentedArray<Float4Block> FrameTags;
    public readonly SegmentedArray<byte> Payloads;

    public FrameBuffer3(int maxBufferedFrames, int maxFrameDepthPoints, int maxFrameSkeletonSize)
    {
        Timestamps = new TimeSpan[maxBufferedFrames];
        FrameTags = new SegmentedArray<Float4Block>(maxBufferedFrames, maxFrameDepthPoints);
        Payloads = new SegmentedArray<byte>(maxBufferedFrames, maxFrameSkeletonSize);
    }

    public bool IsValid()
    {
        return m_isValid;
    }

    public void SetValid(bool isValid)
    {
        m_isValid = isValid;
    }

    public int GetFrameCapacity()
    {
        return Timestamps.Length;
    }

    public void Reset()
    {
        SetValid(false);
        Array.Clear(Timestamps, 0, Timestamps.Length);
        FrameTags.ClearEnds();
        Payloads.ClearEnds();
    }

    public void CopyTo(FrameBuffer3 other)
    {
        other.SetValid(IsValid());
        Array.Copy(Timestamps, other.Timestamps, GetFrameCapacity());
        FrameTags.CopyTo(other.FrameTags);
        Payloads.CopyTo(other.Payloads);
    }

    public FrameBuffer3 Clone()
    {
        // The copy is sized from this buffer's own capacity and backing Items lengths before
        // CopyTo fills it.
        FrameBuffer3 other = new FrameBuffer3(
            GetFrameCapacity(), FrameTags.Items.Length, Payloads.Items.Length);
        CopyTo(other);
        return other;
    }

    public K2SkeletonFrame ReadSkeletonFrame(int frameIndex, SkeletonModel? model)
    {
        // An out-of-range index or an invalid buffer yields null instead of throwing.
        if (frameIndex < 0 || frameIndex >= GetFrameCapacity() || !IsValid())
            return null;
        // A null model also fails this comparison, so model.Value below is reached only with
        // Kinect2.
        if (model != SkeletonModel.Kinect2)
            return null;
        SkeletonBinaryReader reader = new SkeletonBinaryReader(model.Value);
        SegmentedArray<byte>.Segment slice = Payloads[frameIndex];
        // An empty slice means no skeleton was stored for that frame.
        if (slice.Length() == 0)
            return null;
        return reader.ReadK2SkeletonFrame(slice.Items, slice.Start, slice.Length());
    }
}
