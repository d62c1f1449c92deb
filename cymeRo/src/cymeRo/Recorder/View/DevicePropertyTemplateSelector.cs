/*
 * Chooses the WPF DataTemplate for each property view model by its kind (boolean, enumeration,
 * range or other), then looks the template up by resource key from the container. Also defines a
 * double attached property for ItemsControl, defaulting to NaN.
 */
using System.Windows;
using System.Windows.Controls;
using cymeRo.Recorder.ViewModel;

namespace cymeRo.Recorder.View
{
	internal class DevicePropertyTemplateSelector : DataTemplateSelector
	{
		/// <summary>
		/// Registered as an attached property with a name read from a resource string; NaN is the
		/// default when no width is set.
		/// </summary>
		public static readonly DependencyProperty FieldWidthProperty = DependencyProperty.RegisterAttached(EncryptedResourceLoader.GetString(382271723), typeof(double), typeof(DevicePropertyTemplateSelector), new PropertyMetadata(double.NaN));

		public static double GetFieldWidth(ItemsControl control)
		{
			return (double)control.GetValue(FieldWidthProperty);
		}

		public static void SetFieldWidth(ItemsControl control, double value)
		{
			control.SetValue(FieldWidthProperty, value);
		}

		public override DataTemplate SelectTemplate(object item, DependencyObject container)
		{
			// The direct cast throws InvalidCastException for any item that is not a
			// PropertyViewModelBase. The checks run in order, so a model flagged as both boolean
			// and enumeration gets the boolean template.
			PropertyViewModelBase propertyViewModelBase = (PropertyViewModelBase)item;
			string key;
			if (propertyViewModelBase.IsBoolean)
			{
				key = EncryptedResourceLoader.GetString(382271738);
			}
			else if (propertyViewModelBase.IsEnumeration)
			{
				key = EncryptedResourceLoader.GetString(382271492);
			}
			else if (propertyViewModelBase.IsRange)
			{
				key = EncryptedResourceLoader.GetString(382271530);
			}
			else
			{
				key = EncryptedResourceLoader.GetString(382271542);
			}
			// FindResource searches up the element tree and then the application resources; it
			// throws if no resource matches the key.
			return (DataTemplate)((FrameworkElement)container).FindResource(key);
		}
	}
}
