/// <summary>
/// Video source that also reports its YUV layout.
/// </summary>
internal interface IYuvSource : IVideoSource2
{
    YuvFormat GetYuvFormat();
}
