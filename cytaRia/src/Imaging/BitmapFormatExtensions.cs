/*
 * Divides the format's numeric value by eight, dropping remainders: 24 gives 3.
 */
namespace cytaRia.Imaging
{
    public static class BitmapFormatExtensions
    {
        public static int BytesPerPixel(this BitmapFormat format)
        {
            return (int) format >> 3;
        }
    }
}
