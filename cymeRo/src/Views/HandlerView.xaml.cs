namespace Views {
  /// <summary>
  /// Interaction logic for HandlerView.xaml
  /// </summary>
  public sealed partial class HandlerView : System.Windows.Controls.UserControl {
    /// <summary>
    /// Only loads the markup; the view has no logic of its own.
    /// </summary>
    public HandlerView() {
      this.InitializeComponent();
    }
  }
}
