/*
 * Badge control that hides itself when its integer Value dependency property is zero and shows
 * itself otherwise. The constructor binds Value, through a private converter, to the Visibility of
 * both the control and its named text element, so setting Value alone drives visibility.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Views
{
    public sealed partial class CountBadgeView : UserControl
    {
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register("Value", typeof(int), typeof(CountBadgeView), new PropertyMetadata(0));

        public int Value
        {
            get { return (int)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        public CountBadgeView()
        {
            this.InitializeComponent();

            // Source is this, so the binding reads the control's own Value rather than an
            // inherited DataContext.
            var binding = new Binding(nameof(Value))
            {
                Source = this,
                Converter = new ValueToVisibilityConverter()
            };
            this.SetBinding(UIElement.VisibilityProperty, binding);
            text.SetBinding(UIElement.VisibilityProperty, binding);
        }

        private sealed class ValueToVisibilityConverter : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                var val = (int)value;
                // Any nonzero count, negatives included, shows the badge; 0, the registered
                // default, collapses it.
                if (val != 0)
                {
                    return Visibility.Visible;
                }
                else
                {
                    return Visibility.Collapsed;
                }
            }

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                throw new NotSupportedException();
            }
        }
    }
}
