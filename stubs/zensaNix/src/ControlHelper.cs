// Stand-in for the zensaNix toolkit's ControlHelper (the maker's library, in no part): only the members the files call.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace zensaNix
{
    public static class ControlHelper
    {
        /// <summary>
        /// Calls handler whenever the property changes on element. False when the property does
        /// not apply to the element's type.
        /// </summary>
        public static bool AddPropertyValueChangedHandler(this DependencyObject element, DependencyProperty property, EventHandler handler)
        {
            var descriptor = DependencyPropertyDescriptor.FromProperty(property, element.GetType());
            if (descriptor == null)
                return false;
            descriptor.AddValueChanged(element, handler);
            return true;
        }

        public static bool RemovePropertyValueChangedHandler(DependencyObject element, DependencyProperty property, EventHandler handler)
        {
            var descriptor = DependencyPropertyDescriptor.FromProperty(property, element.GetType());
            if (descriptor == null)
                return false;
            descriptor.RemoveValueChanged(element, handler);
            return true;
        }

        /// <summary>
        /// Every visual below element of type T, depth first.
        /// </summary>
        public static IEnumerable<T> EnumerateVisualDescendants<T>(this DependencyObject element) where T : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(element); i++)
            {
                var child = VisualTreeHelper.GetChild(element, i);
                if (child is T match)
                    yield return match;
                foreach (var descendant in EnumerateVisualDescendants<T>(child))
                    yield return descendant;
            }
        }

        /// <summary>
        /// The nearest visual above element of type T, or null.
        /// </summary>
        public static T FindVisualAncestor<T>(DependencyObject element) where T : DependencyObject
        {
            for (var parent = VisualTreeHelper.GetParent(element); parent != null; parent = VisualTreeHelper.GetParent(parent))
            {
                if (parent is T match)
                    return match;
            }
            return null;
        }

        public static IEnumerable<Window> GetAllWindows(Application application)
        {
            return application.Windows.Cast<Window>();
        }

        /// <summary>
        /// The application's window that is active, or null.
        /// </summary>
        public static Window GetActiveWindow(Application application)
        {
            return GetAllWindows(application).FirstOrDefault(window => window.IsActive);
        }

        /// <summary>
        /// A picture of the element as it is shown now, at 96 DPI.
        /// </summary>
        public static BitmapSource CaptureScreen(UIElement element)
        {
            var size = element.RenderSize;
            var bitmap = new RenderTargetBitmap((int)Math.Ceiling(size.Width), (int)Math.Ceiling(size.Height), 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(element);
            bitmap.Freeze();
            return bitmap;
        }
    }
}
