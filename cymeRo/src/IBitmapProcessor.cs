/*
 * Turns one bitmap into another and reports the BitmapFormat it works with.
 */
using cytaRia.Imaging;

internal interface IBitmapProcessor
{
    IBitmapInfoProvider ProcessBitmap(IBitmapInfoProvider bitmap);
    BitmapFormat GetBitmapFormat();
}
