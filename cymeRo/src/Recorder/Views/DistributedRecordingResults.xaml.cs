/*
 * Lets the recording results window close only when its view model agrees: on closing it asks the
 * bound DistributedRecordingResultsViewModel to cancel, and a refusal keeps the window open.
 */
using System.ComponentModel;
using System.Windows;
using zalleLix;
using cymeRo.Recorder.ViewModel;


namespace Recorder.Views;

/// <summary>
/// Interaction logic for DistributedRecordingResultsWindow.xaml
/// </summary>
[ViewModelType(typeof(DistributedRecordingResultsViewModel))]
public sealed partial class DistributedRecordingResultsWindow : Window
{
    public DistributedRecordingResultsWindow()
    {
        InitializeComponent();
    }

    private DistributedRecordingResultsViewModel VM => (DistributedRecordingResultsViewModel)this.DataContext;

    protected override void OnClosing(CancelEventArgs e)
    {
        if (VM != null)
        {
            // When TryCancel returns false, Cancel becomes true and the close is stopped; with no
            // DataContext the window closes normally.
            e.Cancel = !VM.TryCancel();
        }
        base.OnClosing(e);
    }
}
