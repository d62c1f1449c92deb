namespace App.Views { using System;using System.Windows;using System.Windows.Controls;using System.Windows.Media;using System.Windows.Media.Animation; 
	/// <summary>
	/// MethodBindingPanel.xaml에 대한 상호 작용 논리
	/// </summary>
	public sealed partial class MethodBindingPanel : UserControl {public MethodBindingPanel() {InitializeComponent();}}
}
