using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;

namespace RecorderViews
{
	public sealed class CounterBadge : UserControl, IComponentConnector
	{
		private sealed class IntToVisibilityConverter : IValueConverter
		{
			public object Convert(object A_0, Type A_1, object A_2, System.Globalization.CultureInfo A_3)
			{
				return ((int)A_0 == 0) ? Visibility.Collapsed : Visibility.Visible;
			}

			public object ConvertBack(object A_0, Type A_1, object A_2, System.Globalization.CultureInfo A_3)
			{
				throw new NotSupportedException();
			}
		}

		public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(global::ResourceKeys.axl(-721553759), typeof(int), typeof(CounterBadge), new PropertyMetadata(0));

		private TextBlock textBlock;

		private bool _contentLoaded;

		public int Value
		{
			get
			{
				return (int)base.GetValue(ValueProperty);
			}
			set
			{
				base.SetValue(ValueProperty, value);
			}
		}

		public CounterBadge()
		{
			InitializeComponent();
			Binding binding = new Binding();
			binding.Path = new PropertyPath(global::ResourceKeys.axl(-721553759));
			binding.Source = this;
			binding.Converter = new IntToVisibilityConverter();
			Binding binding2 = binding;
			base.SetBinding(UIElement.VisibilityProperty, binding2);
			this.textBlock.SetBinding(UIElement.VisibilityProperty, binding2);
		}

		[GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
		[DebuggerNonUserCode]
		public void InitializeComponent()
		{
			if (this._contentLoaded)
			{
				return;
			}
			this._contentLoaded = true;
			Uri uriRes = new Uri(global::ResourceKeys.axl(-721553731), UriKind.Relative);
			Application.LoadComponent(this, uriRes);
		}

		[DebuggerNonUserCode]
		[GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
		[EditorBrowsable(EditorBrowsableState.Never)]
		void IComponentConnector.Connect(int A_1, object A_2)
		{
			int num = A_1;
			if (num == 1)
			{
				this.textBlock = (TextBlock)A_2;
				return;
			}
			this._contentLoaded = true;
		}
	}
}
