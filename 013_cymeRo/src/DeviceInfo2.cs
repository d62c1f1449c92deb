using System;
using System.Linq;

internal sealed class DeviceInfo2
{
    private readonly IFrameSession streamer;
    private readonly int containerIndex;
    private readonly int itemIndex;
    private readonly IRectangle info;

    private DeviceInfo2(IFrameSession streamer, int containerIndex, int itemIndex, IRectangle info)
    {
        this.streamer = streamer;
        this.containerIndex = containerIndex;
        this.itemIndex = itemIndex;
        this.info = info;
    }

    /// <summary>
    /// Returns null when no container has the preview track kind. SingleOrDefault throws if more
    /// than one container is a preview track.
    /// </summary>
    public static DeviceInfo2 Create(IFrameSession streamer)
    {
        var availableFormats = streamer.GetVideoFrame().GetContainers().Select((fs, idx) => new { fs, idx });
        var bestFormat = availableFormats.SingleOrDefault(a => a.fs.GetFormat() == TrackKind.Preview);

        if(bestFormat == null) return null;

        // Always uses the first item of the preview container; ElementAt throws if that container
        // has no items.
        var item = bestFormat.fs.GetItems().ElementAt(0);
        // The skeleton group is matched to the container by position; a missing group or member
        // yields a null source rather than an error.
        var skeletonGroup = streamer.GetSkeletonFrames().GetGroups().ElementAtOrDefault(bestFormat.idx);
        var source = skeletonGroup == null ? null : skeletonGroup.GetMembers().ElementAtOrDefault(0);

        var record = new SegmentRecord(item, source);

        return new DeviceInfo2(streamer, bestFormat.idx, 0, record.GetBuilder());
    }

    public IRectangle Info()
    {
        return info;
    }

    /// <summary>
    /// Hands the reader's whole byte array plus the located offset and size to the copier, and
    /// returns the size.
    /// </summary>
    public int Read(Action<byte[], int, int> frameCopier)
    {
        int size;
        int offset;
        streamer.GetReader().Locate(containerIndex, itemIndex, out size, out offset);

        frameCopier(streamer.GetReader().GetBytes(), offset, size);

        return size;
    }
}
