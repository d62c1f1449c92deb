/*
 * Accepts an image and yields LuminanceData.
 */
using cytaRia.Imaging;

internal interface ILuminanceSource
{
    void SetImage(IBitmapInfoProvider image);
    LuminanceData GetLuminance();
}
