using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace Views
{
    /// <summary>
    /// Binding converter mapping a value within [0, maximum] onto an available width, keeping an inset at both edges.
    /// </summary>
    /// <remarks>Expects three bindings: the value, the maximum and the available width.</remarks>
    /// <exception cref="NotSupportedException">Throws NotSupportedException when calling ConvertBack(), because it's not sensible.</exception>
    internal sealed class SlotWidthConverter : IMultiValueConverter
    {
        private double edgeInset;

        public double EdgeInset
        {
            get { return edgeInset; }
            set { edgeInset = value; }
        }

        #region IMultiValueConverter Members

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // Null is returned for missing, wrong-count or unset inputs, which is common while
            // bindings are still resolving.
            if (values == null || values.Length != 3 || values.Any(q => q == null || q == DependencyProperty.UnsetValue))
            {
                return null;
            }

            var value = System.Convert.ToDouble(values[0]);
            var maximum = System.Convert.ToDouble(values[1]);
            var width = System.Convert.ToDouble(values[2]);

            double result;
            // When the insets leave no room, the bar sits at the centre.
            if ((width - 2 * EdgeInset) <= 0)
            {
                result = width/2;
            }
            else if (value < 0 || maximum < value || maximum <= 0)
            {
                result = EdgeInset;
            }
            else
            {
                // Example: inset 5, width 110, value 3 of 10 gives 5 + 100*0.3 = 35.
                result = EdgeInset + (width - 2 * EdgeInset)*value/maximum;
            }

            return System.Convert.ChangeType(result, targetType);
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        #endregion
    }
}
