/*
 * Turns a bound sequence into one slice of it for a WPF binding, with the converter parameter
 * choosing which slice; conversion works in one direction only.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace Views
{
    internal sealed class PagingConverter : IValueConverter
    {
        int _pageSize = 1;
        public int PageSize
        {
            get => _pageSize;
            set => _pageSize = value;
        }

        public object Convert(object value, Type targetType, object param, CultureInfo culture)
        {
            // Null and UnsetValue are returned unchanged before the cast and ToList, which would
            // otherwise throw on them.
            if (value == null || value == DependencyProperty.UnsetValue)
                return value;
            var list = ((IEnumerable<object>)value).ToList();
            // A null parameter converts to 0, selecting the first slice.
            int index = System.Convert.ToInt32(param);
            // Slice length is the ceiling of Count / PageSize. For example, 10 items with PageSize
            // 3 gives 4, so parameter 1 yields items 4 to 7 and parameter 2 yields items 8 and 9.
            // PageSize 0 throws DivideByZeroException.
            int COUNT = (list.Count + PageSize - 1) / PageSize;
            return list.Skip(index * COUNT).Take(COUNT);
        }

        public object ConvertBack(object value, Type targetType, object param, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
