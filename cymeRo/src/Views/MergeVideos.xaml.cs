/*
 * Window code-behind that forwards the browse buttons to the input and output selectors, and
 * passes the chosen input files to the MergeVideosViewModel in its DataContext. When the window is
 * closing, the view model is asked to cancel, and the window stays open if it refuses.
 */
using cymeRo.ViewModel;

using System.ComponentModel;
using System.Windows;

namespace Views {
  /// <summary>
  /// Interaction logic for MergeVideos.xaml
  /// </summary>
  [Serializer(typeof(MergeVideosViewModel))]
  public sealed partial class MergeVideos : System.Windows.Window {
    public MergeVideos() {
      this.InitializeComponent();
    }

    MergeVideosViewModel GetVM() {
      return DataContext as MergeVideosViewModel;
    }

    private void OnInputBrowse(object sender, RoutedEventArgs e) {
      inputSelector.Browse();
    }

    private void OnInputBrowseFileNameChanged(object sender, System.EventArgs e) {
      if (GetVM() != null)
        GetVM().AddInputFiles(inputSelector.FileNames);
    }

    private void OnSaveBrowse(object sender, RoutedEventArgs e) {
      this.outputSelector.Browse();
    }

    protected override void OnClosing(CancelEventArgs e) {
      base.OnClosing(e);
      // Without a view model, the close is not blocked here.
      if (GetVM() != null)
        e.Cancel = !GetVM().TryCancel();
    }
  }
}
