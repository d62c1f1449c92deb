/*
 * A control that hides itself and its valueText element whenever its integer Value is zero and
 * shows them otherwise; one binding on its own Value, passed through a private converter, drives
 * both visibilities.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Views {
	public sealed partial class ValueVisibilityControl : UserControl {
		public ValueVisibilityControl() {
			this.InitializeComponent();
			var visibilityBinding = new Binding("Value") {
				Source = this,
				Converter = new ZeroToVisibilityConverter()
			};
			this.SetBinding(VisibilityProperty, visibilityBinding);
			this.valueText.SetBinding(VisibilityProperty, visibilityBinding);
		}

		/// <summary>
		/// The default of 0 means a new control starts collapsed until Value is set.
		/// </summary>
		public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(int), typeof(ValueVisibilityControl),
			new PropertyMetadata(0)
		);

		public int Value {
			get { return (int)this.GetValue(ValueProperty); }
			set { this.SetValue(ValueProperty, value); }
		}

		private sealed class ZeroToVisibilityConverter : IValueConverter {
			public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture) {
				// Example: Value 3 gives Visible, 0 gives Collapsed, and negative values count as
				// nonzero.
				return ((int)value!=0) ? Visibility.Visible : Visibility.Collapsed;
			}

			/// <summary>
			/// Visibility is only derived from Value, never written back.
			/// </summary>
			public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture) {
				throw new System.NotSupportedException();
			}
		}
	}
}
