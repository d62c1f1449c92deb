using System;
using cytaRia.Imaging;

internal sealed class BitmapFrameConverter : IBitmapSink, IFrameSink
{
    private IBitmapInfoProvider bitmapInfo;

    public void Submit(IBitmapInfoProvider sourceFrame)
    {
        // Takes a copy of the dimensions and format up front, so CreateBitmap does not depend on
        // the source frame afterwards.
        bitmapInfo = new BitmapInfoSource(
            sourceFrame.GetBitmapInfo().Width,
            sourceFrame.GetBitmapInfo().Height,
            sourceFrame.GetBitmapInfo().Format);

        sourceFrame.Subscribe(pixels =>
        {
            bitmapInfo.Subscribe(target =>
            {
                System.Buffer.BlockCopy(
                    pixels,
                    0,
                    target,
                    0,
                    sourceFrame.GetBitmapInfo().ImageSizeInBytes);
            });
        });
    }

    public System.Windows.Media.Imaging.WriteableBitmap CreateBitmap()
    {
        // Submit has to be called before this; otherwise there is no size or format to build from.
        if (bitmapInfo == null)
            throw new InvalidOperationException(EncryptedResourceLoader.GetString(382323059));

        var bitmap = new System.Windows.Media.Imaging.WriteableBitmap(
            bitmapInfo.GetBitmapInfo().Width,
            bitmapInfo.GetBitmapInfo().Height,
            96,
            96,
            PixelFormatMapper.ToPixelFormat(bitmapInfo.GetBitmapInfo().Format),
            null);
        var dirtyRect = new System.Windows.Int32Rect(
            0,
            0,
            bitmapInfo.GetBitmapInfo().Width,
            bitmapInfo.GetBitmapInfo().Height);

        bitmapInfo.Subscribe(pixels =>
        {
            var info = bitmapInfo.GetBitmapInfo();

            bitmap.WritePixels(dirtyRect, pixels, info.Stride, 0);
        });

        return bitmap;
    }
}
