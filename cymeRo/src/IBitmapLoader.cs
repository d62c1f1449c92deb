/*
 * Loads a bitmap from a path, described by a BitmapInfo, into an IBitmapSink.
 */
using cytaRia.Imaging;

internal interface IBitmapLoader
{
    IBitmapSink LoadBitmap(BitmapInfo bitmapInfo, string path);
}
