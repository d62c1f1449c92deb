/// <summary>
/// Per-channel arrays hold half as many entries as there are channels.
/// </summary>
sealed class PixelBuffer : IFrameProvider
{
    readonly int channelCount;
    readonly ushort[] values;
    readonly int[] sums;
    readonly int[] counts;

    public PixelBuffer(int channelCount)
    {
        this.channelCount = channelCount;

        // An odd channel count rounds down.
        int size = channelCount / 2;

        values = new ushort[size];
        sums = new int[size];
        counts = new int[size];
    }

    public int GetChannelCount()
    {
        return channelCount;
    }
}
