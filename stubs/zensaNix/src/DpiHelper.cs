// Stand-in for the zensaNix toolkit's DpiHelper (the maker's library, in no part): only the members the files call.
using System;
using System.Drawing;

namespace zensaNix
{
    /// <summary>
    /// Conversions between device pixels and WPF's device-independent units (1/96 inch) at the
    /// screen's DPI.
    /// </summary>
    public static class DpiHelper
    {
        static readonly Lazy<PointF> scale = new Lazy<PointF>(() =>
        {
            using (var graphics = Graphics.FromHwnd(IntPtr.Zero))
                return new PointF(graphics.DpiX / 96, graphics.DpiY / 96);
        });

        public static double WidthToDevice(double width)
        {
            return width * scale.Value.X;
        }

        public static System.Windows.Point PointFromDevice(System.Windows.Point point)
        {
            return new System.Windows.Point(point.X / scale.Value.X, point.Y / scale.Value.Y);
        }
    }
}
