/*
 * Creates a frame converter for a requested bitmap format.
 */
using cytaRia.Imaging;

internal interface IConverterFactory
{
    IFrameConverter CreateConverter(BitmapFormat format);
}
