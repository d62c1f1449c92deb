namespace Views {
  /// <summary>
  /// Interaction logic for DelegateView.xaml
  /// </summary>
  public sealed partial class DelegateView : System.Windows.Controls.UserControl {
    /// <summary>
    /// Only loads the markup; the view has no logic of its own.
    /// </summary>
    public DelegateView() {
      this.InitializeComponent();
    }
  }
}
