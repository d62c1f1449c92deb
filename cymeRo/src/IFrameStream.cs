/*
 * Codec stream that exposes its format, enabled state, background, frame size and count, its video
 * source and its frame statistics.
 */
using cytaRia.Imaging;

internal interface IFrameStream : ICodec
{
    BitmapFormat GetFormat();
    bool IsEnabled();
    PixelBufferPair Background { get; }
    int GetFrameWidth();
    int GetFrameHeight();
    int GetFrameCount();
    IVideoSource2 GetSource();
    IFrameStatistics GetStatistics();
}
