/*
 * Splits a bound sequence into CountPerRow consecutive chunks of equal size, rounded up, and
 * returns the chunk picked by the converter parameter; conversion runs one way only.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace Recorder.Views {
    sealed class PageItemsConverter : IValueConverter {
        int _countPerRow = 1;

        public int CountPerRow {
            get { return _countPerRow; }
            set { _countPerRow = value; }
        }

        public PageItemsConverter() {
        }
        
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            // Null and unset values pass through unchanged.
            if (value == null || value == DependencyProperty.UnsetValue)
                return value;

            List<object> valueList = ((IEnumerable<object>)value).ToList();

            int columnIdx = System.Convert.ToInt32(parameter);

            // Ceiling division, for example 7 items with CountPerRow 3 gives (7+2)/3 = 3, so
            // parameter 2 skips 6 and yields the last single item.
            int numRows = (valueList.Count + _countPerRow - 1) / _countPerRow;
            int rowIdx = columnIdx;

            return valueList.Skip(rowIdx * numRows).Take(numRows);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            throw new NotSupportedException();
        }
    }
}
