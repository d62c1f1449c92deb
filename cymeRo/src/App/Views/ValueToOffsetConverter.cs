/*
 * Multi-value converter that maps a value in the range 0 to maximum onto a position along a
 * length, keeping Spacing free at both ends; converting back is not supported.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace App.Views
{
   internal sealed class ValueToOffsetConverter : IMultiValueConverter
   {
      public double Spacing { get; set; }

      public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
      {
         // Values must come in the order value, maximum, length; if any is missing, null or unset,
         // the result is null.
         if (values == null || values.Length != 3 ||
             values.Any(v => v == null || v == DependencyProperty.UnsetValue))
         {
            return null;
         }

         double value = System.Convert.ToDouble(values[0]);
         double maximum = System.Convert.ToDouble(values[1]);
         double length = System.Convert.ToDouble(values[2]);

         double offset;
         if (length - 2 * Spacing <= 0)
         {
            // If the length cannot fit both spacings, the result is the centre; for example,
            // length 10 with Spacing 6 gives 5.
            offset = length / 2;
         }
         else if (value < 0 || maximum < value || maximum <= 0)
         {
            // A negative value, a value above maximum or a non-positive maximum puts the position
            // at the start spacing.
            offset = Spacing;
         }
         else
         {
            // Example: Spacing 5, length 110, value 3 and maximum 10 give 5 + 100 * 3 / 10 = 35.
            offset = Spacing + (length - 2 * Spacing) * value / maximum;
         }
         return System.Convert.ChangeType(offset, targetType);
      }

      public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
      {
         throw new NotSupportedException();
      }
   }
}
