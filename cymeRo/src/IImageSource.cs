/*
 * Provides images in a given format, backed by a frame buffer that can be set and read back.
 */
using cytaRia.Imaging;

internal interface IImageSource
{
    BitmapFormat GetFormat();
    void SetBuffer(IFrameBuffer buffer);
    IBitmapInfoProvider GetImage();
    IFrameBuffer GetBuffer();
}
