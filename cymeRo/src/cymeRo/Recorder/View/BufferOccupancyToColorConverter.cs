/*
 * Maps a buffer fullness value to one of three brushes set from XAML for display bindings; the
 * mapping is one-way.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace cymeRo.Recorder.View
{
    /// <summary>
    /// Converts buffer fullness value in [0;1] interval to one of
    /// three parameterized colors (normal, warning, emergency).
    /// </summary>
    internal class BufferOccupancyToColorConverter : IValueConverter
    {
        public Brush NormalBrush
        {
            get;
            set;
        }

        public Brush WarningBrush
        {
            get;
            set;
        }

        public Brush EmergencyBrush
        {
            get;
            set;
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The value is converted with invariant numeric rules, so a binding may supply any
            // IConvertible number or numeric string.
            double v = System.Convert.ToDouble(value);
            // Below 0.5 gives normal, 0.5 up to 0.9 gives warning, and 0.9 or more gives
            // emergency; for example 0.75 is warning, and 1.2 is emergency.
            if (v < 0.50f)
            {
                return NormalBrush;
            }
            if (v < 0.90)
            {
                return WarningBrush;
            }
            return EmergencyBrush;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
