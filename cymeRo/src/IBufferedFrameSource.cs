/// <summary>
/// Frame buffer that also exposes an IVideoSource2 as its source.
/// </summary>
internal interface IBufferedFrameSource : IFrameBuffer
{
    IVideoSource2 GetSource();
}
