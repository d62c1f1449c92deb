namespace App.Views { using System;using System.Windows;using System.Windows.Controls;using System.Windows.Media;using System.Windows.Shapes; 
    /// <summary>
    /// SlaveRecordersWindow.xaml에 대한 상호 작용 논리
    /// </summary>
    [ViewModelAttribute(typeof(cymeRo.Recorder.ViewModel.SlaveRecordersViewModel))]
    public sealed partial class SlaveRecordersWindow : Window {public SlaveRecordersWindow() {InitializeComponent();}}
}
