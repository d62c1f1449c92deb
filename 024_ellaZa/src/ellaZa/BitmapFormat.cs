/*
 * Names bitmap pixel layouts, with Unknown as the zero default, hidden from COM.
 */
namespace ellaZa
{
    [System.Runtime.InteropServices.ComVisibleAttribute(false)]
    public enum BitmapFormat
    {
        Unknown = 0,
        Gray8 = 8,
        Rgb24 = 25,
        Bgr24 = 26,
        Bgr32 = 34
    }
}
