/*
 * Decides equality of video modes by frame rate and the format and resolution of their primary and
 * secondary channel descriptors, with a hash built from the same fields.
 */
using System.Collections.Generic;
using VideoSource = cymeRo.Base.VideoSource;

internal sealed class VideoModeEqualityComparer : IEqualityComparer<VideoSource.VideoMode>
{
    public bool Equals(VideoSource.VideoMode a, VideoSource.VideoMode b)
    {
        // The same reference, including both null, is equal, while exactly one null is unequal.
        if (a == b)
            return true;

        // NULL Checking
        if (a == null || b == null)
            return false;

        if (a.FramesPerSecond == b.FramesPerSecond &&
            a.PrimaryChannelDescriptor.Format == b.PrimaryChannelDescriptor.Format &&
            a.PrimaryChannelDescriptor.Resolution == b.PrimaryChannelDescriptor.Resolution &&
            a.SecondaryChannelDescriptor?.Format == b.SecondaryChannelDescriptor?.Format &&
            a.SecondaryChannelDescriptor?.Resolution == b.SecondaryChannelDescriptor?.Resolution)
            return true;

        return false;
    }

    public int GetHashCode(VideoSource.VideoMode mode)
    {
        // A null mode hashes to 0.
        if (mode == null)
            return 0;

        // The field hashes are combined with XOR, and the secondary fields are added only when
        // HasSecondaryChannel is true.
        int hashCode = mode.FramesPerSecond.GetHashCode();
        hashCode = hashCode ^ mode.PrimaryChannelDescriptor.Format.GetHashCode();
        hashCode = hashCode ^ mode.PrimaryChannelDescriptor.Resolution.GetHashCode();
        if (mode.HasSecondaryChannel)
        {
            hashCode = hashCode ^ mode.SecondaryChannelDescriptor.Format.GetHashCode();
            hashCode = hashCode ^ mode.SecondaryChannelDescriptor.Resolution.GetHashCode();
        }

        return hashCode;
    }
}
