/// <summary>
/// Background of a YUV channel: the mean of the frames seen, byte by byte.
/// </summary>
internal sealed class DepthView : SampleBuffer
{
    public DepthView(int size) : base(size)
    {
    }
}
