/*
 * Window whose code-behind only loads its XAML, marked with a Serializer attribute naming
 * RecordingResultsViewModel.
 */
namespace Views
{
  using System.Windows;

  using Microsoft.Win32;

  using cymeRo.Recorder.ViewModel;

  /// <summary>
  /// Interaction logic for RecordingResultsWindow.xaml
  /// </summary>
  [Serializer(typeof(RecordingResultsViewModel))]
  public sealed partial class RecordingResultsWindow : Window
  {
    public RecordingResultsWindow()
    {
      this.InitializeComponent();
    }
  }
}
