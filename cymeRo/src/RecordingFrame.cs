using System;
using System.IO;
using System.Linq;
using cymeRo.Base.VideoSource;

/// <summary>
/// One frame of the secondary (colour) channels sent to the height selector's endpoint, in the
/// order of the channel headers that CompoundVideoWriter writes.
/// </summary>
internal sealed class RecordingFrame : IRefreshable2
{
    private readonly FrameBuffer[] secondary;

    public RecordingFrame(CompoundVideoMode mode)
    {
        secondary = mode.HasSecondaryChannel
            ? FrameBuffer.CreateArray(mode.Select(m => m.SecondaryChannelDescriptor.DataSizeInBytes * 2))
            : new FrameBuffer[0];
    }

    public void Refresh()
    {
        Array.ForEach(secondary, b => b.Reset());
    }

    public void CopyFrom(IActorDataProvider provider)
    {
        var source = provider.GetTPoseData();
        for (int i = 0; i < secondary.Length; i++)
        {
            Buffer.BlockCopy(source[i].GetData(), 0, secondary[i].GetData(), 0, source[i].GetValidLength());
            secondary[i].SetValidLength(source[i].GetValidLength());
            secondary[i].SetTimestamp(source[i].GetTimestamp());
        }
    }

    /// <summary>
    /// Each channel goes out as its byte count followed by its bytes; returns the bytes written.
    /// </summary>
    public int WriteTo(Stream stream)
    {
        int count = 0;
        foreach (var b in secondary)
        {
            stream.Write(BitConverter.GetBytes(b.GetValidLength()), 0, 4);
            stream.Write(b.GetData(), 0, b.GetValidLength());
            count += 4 + b.GetValidLength();
        }
        stream.Flush();
        return count;
    }
}
