/*
 * Splits a bound sequence into PageSize near-equal groups and returns the group numbered by the
 * converter parameter, counting from zero. Null or unset input passes through unchanged.
 */
namespace App.Views { using System;using System.Collections.Generic;using System.Linq;using System.Text;using System.Windows;using System.Windows.Data;/// <summary>
	/// ItemsSource를 PageSize 개의 묶음으로 나누어 ConverterParameter 번째 묶음을 반환합니다.
	/// </summary>
	sealed class PagedItemsConverter : IValueConverter
	{public PagedItemsConverter () {}private int pageSize =1;public int PageSize {get{return pageSize;}set{pageSize =value;}}public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture) {if (value ==null ||value ==DependencyProperty.UnsetValue)
			return value;
			var items =(IEnumerable <object >)value;
			var list =items.ToList ();
			var index =System.Convert.ToInt32 (parameter);
			// This is ceiling division: 10 items with PageSize 3 give (10+2)/3 = 4 items per
			// group.
			var perPage =(list.Count +PageSize -1) /PageSize;
			// With index 2, this skips 8 items and returns items 8 and 9. An index past the end
			// returns an empty sequence.
			var page =list.Skip (index *perPage).Take (perPage);
			return page;
		}public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture) {throw new System.NotSupportedException ();}}
}
