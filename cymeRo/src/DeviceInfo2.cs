using System;
using System.Linq;

internal sealed class DeviceInfo2
{
    private readonly IFrameSource streamer;
    private readonly int containerIndex;
    private readonly int itemIndex;
    private readonly IResolutionInfo info;

    private DeviceInfo2(IFrameSource streamer, int containerIndex, int itemIndex, IResolutionInfo info)
    {
        this.streamer = streamer;
        this.containerIndex = containerIndex;
        this.itemIndex = itemIndex;
        this.info = info;
    }

    /// <summary>
    /// Returns null when no container is a sound track. SingleOrDefault throws if more
    /// than one container is a sound track.
    /// </summary>
    public static DeviceInfo2 Create(IFrameSource streamer)
    {
        var availableFormats = streamer.GetRecordingInfo().GetFrameEntries().Select((fs, idx) => new { fs, idx });
        var bestFormat = availableFormats.SingleOrDefault(a => a.fs.GetFrameInfo() == SensorType.Sound);

        if(bestFormat == null) return null;

        // Always uses the first item of the sound container; ElementAt throws if that container
        // has no items.
        var item = bestFormat.fs.GetFrameList().ElementAt(0);
        // The statistics group is matched to the container by position; a missing group or member
        // yields a null source rather than an error.
        var skeletonGroup = streamer.GetFrameReader().GetFrameList().ElementAtOrDefault(bestFormat.idx);
        var source = skeletonGroup == null ? null : skeletonGroup.GetChildren().ElementAtOrDefault(0);

        var record = new ChunkBuffer(item, source);

        return new DeviceInfo2(streamer, bestFormat.idx, 0, record.GetBuffer());
    }

    public IResolutionInfo Info()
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
        streamer.GetFrameData().GetRange(containerIndex, itemIndex, out size, out offset);

        frameCopier(streamer.GetFrameData().GetRawData(), offset, size);

        return size;
    }
}
