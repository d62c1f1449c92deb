/// <summary>
/// Background of a raw Bayer (one byte per pixel) channel: the mean of the frames seen.
/// </summary>
internal sealed class MonoView : SampleBuffer
{
    public MonoView(int size) : base(size)
    {
    }
}
