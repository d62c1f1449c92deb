namespace App.Views { using System;using System.Windows;using System.Windows.Controls;using System.Windows.Media;using System.Windows.Media.Animation; 
	/// <summary>
	/// ScreenContainer.xaml에 대한 상호 작용 논리
	/// </summary>
	[System.Windows.Markup.ContentProperty("ScreenControls")]
	public sealed partial class ScreenContainer : UserControl {public ScreenContainer() {InitializeComponent();}public static readonly System.Windows.DependencyProperty ScreenControlsProperty =System.Windows.DependencyProperty.Register(ResourceStrings.beu(-1791391908),typeof(UserControl),typeof(ScreenContainer));public UserControl ScreenControls {get{return (UserControl)GetValue(ScreenControlsProperty);}set { SetValue(ScreenControlsProperty, value); }}}
}
