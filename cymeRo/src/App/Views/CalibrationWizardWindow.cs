namespace App.Views { using System;using System.Windows;using System.Windows.Controls;using System.Windows.Media;using System.Windows.Media.Animation;using System.Windows.Shapes; 
    /// <summary>
    /// CalibrationWizardWindow.xaml에 대한 상호 작용 논리
    /// </summary>
    [ViewModelAttribute(typeof(cymeRo.Recorder.ViewModel.CalibrationWizardViewModel))]
    public sealed partial class CalibrationWizardWindow : Window {public CalibrationWizardWindow() {InitializeComponent();Loaded +=OnLoaded;DataContextChanged +=OnDataContextChanged;}private cymeRo.Recorder.ViewModel.CalibrationWizardViewModel GetViewModel() {return (DataContext as cymeRo.Recorder.ViewModel.CalibrationWizardViewModel);}void OnViewModelCancel(object sender, EventArgs e) {Close();}void OnLoaded(object sender, RoutedEventArgs e) {if (GetViewModel() !=null)GetViewModel().Run();}void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e) {var oldViewModel =e.OldValue as cymeRo.Recorder.ViewModel.CalibrationWizardViewModel;if (oldViewModel !=null)oldViewModel.Cancel -=OnViewModelCancel;var newViewModel =e.NewValue as cymeRo.Recorder.ViewModel.CalibrationWizardViewModel;if (newViewModel !=null)newViewModel.Cancel +=OnViewModelCancel;}}
}
