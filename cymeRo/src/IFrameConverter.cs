/*
 * Converts a source byte range into a destination buffer, returning an int and the output's
 * BitmapInfo.
 */
using cytaRia.Imaging;

internal interface IFrameConverter
{
    BitmapFormat GetBitmapFormat();
    int Convert(byte[] source, int offset, int length, byte[] destination, out BitmapInfo bitmapInfo);
}
