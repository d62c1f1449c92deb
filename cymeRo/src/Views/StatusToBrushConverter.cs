/*
 * One-way binding converter that maps a QualityGrade to a brush. Failed and Good look up brushes
 * in the application resources, and Perfect uses lime green.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace Views {
    internal sealed class StatusToBrushConverter : IValueConverter {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
            if (value is QualityGrade result) {
                switch (result) {
                    // FindResource throws if the key is not found in the application resources.
                    case QualityGrade.Failed:        return   (Brush)Application.Current.FindResource(EncryptedResourceLoader.GetString(382329082));
                    case QualityGrade.Good:          return   (Brush)Application.Current.FindResource(EncryptedResourceLoader.GetString(382329068));
                    case QualityGrade.Perfect:       return Brushes.LimeGreen;
                }
            }
            // Other grade values and non-QualityGrade input yield null, so no brush is applied.
            return null;
        }

        /// <summary>
        /// Only one-way bindings are supported.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }
}
