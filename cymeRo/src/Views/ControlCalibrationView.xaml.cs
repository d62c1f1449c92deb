namespace Views {
  /// <summary>
  /// Interaction logic for ControlCalibrationView.xaml
  /// </summary>
  public sealed partial class ControlCalibrationView : System.Windows.Controls.UserControl {
    /// <summary>
    /// Only loads the markup; the view has no logic of its own.
    /// </summary>
    public ControlCalibrationView() {
      this.InitializeComponent();
    }
  }
}
