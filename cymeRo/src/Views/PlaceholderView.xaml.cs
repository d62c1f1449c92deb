namespace Views {
  /// <summary>
  /// Interaction logic for PlaceholderView.xaml
  /// </summary>
  public sealed partial class PlaceholderView : System.Windows.Controls.UserControl {
    /// <summary>
    /// Only loads the markup; the view has no logic of its own.
    /// </summary>
    public PlaceholderView() {
      this.InitializeComponent();
    }
  }
}
