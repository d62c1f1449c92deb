/*
 * Maps a numeric level onto one of three settable brushes for one-way WPF bindings.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Media;

namespace Views
{
    internal sealed class LevelToBrushConverter : IValueConverter
    {
        public Brush LowBrush { get; set; }
        public Brush MediumBrush { get; set; }
        public Brush HighBrush { get; set; }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Accepts int, float, string and other convertible inputs; a null value converts to 0
            // and yields LowBrush.
            var val = System.Convert.ToDouble(value);
            // Ranges are half-open: 0.49 gives LowBrush, 0.5 and 0.89 give MediumBrush, and 0.9 or
            // above, or NaN, gives HighBrush.
            if (val < 0.5)
            {
                return LowBrush;
            }
            else if (val < 0.9)
            {
                return MediumBrush;
            }
            return HighBrush;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
