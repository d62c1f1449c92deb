/*
 * Turns a FlashDetectionResult into an array of FlashMarker objects for one-way binding, with one
 * red marker for each detected flash. A null or unset input gives null, and so does a result whose
 * gpw() is zero, rather than an empty array.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace App.Views
{
    internal sealed class FlashToMarkerConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null || value == DependencyProperty.UnsetValue)
                return (object) null;
            // A value of any other type throws InvalidCastException here.
            FlashDetectionResult result = (FlashDetectionResult) value;
            if (result.gpw() == 0)
                return (object) null;
            return (object) result.DetectedFlashes.Select<FlashDetectionResult.DetectedFlash, FlashMarker>(
                new Func<FlashDetectionResult.DetectedFlash, FlashMarker>(CreateMarker)).ToArray<FlashMarker>();
        }

        private static FlashMarker CreateMarker(FlashDetectionResult.DetectedFlash flash)
        {
            FlashMarker marker = new FlashMarker();
            // Math.Round rounds halves to even, so a gqa of 2.5 gives frame 2 and 3.5 gives frame
            // 4.
            marker.FrameIndex = (int) Math.Round(flash.gqa);
            marker.Brush = Brushes.Red;
            // The title counts frames from one, so FrameIndex 0 is formatted as 1.
            marker.Title = string.Format(ResourceStrings.beu(-1791369735), (object) (marker.FrameIndex + 1));
            return marker;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
