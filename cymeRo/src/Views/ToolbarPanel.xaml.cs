/*
 * User control with a ShowToolbar dependency property that defaults to true; the code-behind only
 * stores the value and does not react to it.
 */
namespace Views {
  /// <summary>
  /// Interaction logic for ToolbarPanel.xaml
  /// </summary>
  public sealed partial class ToolbarPanel : System.Windows.Controls.UserControl {
    public static readonly System.Windows.DependencyProperty ShowToolbarProperty = System.Windows.DependencyProperty.Register("ShowToolbar", typeof(bool), typeof(ToolbarPanel), new System.Windows.PropertyMetadata(true));

    public ToolbarPanel() {
      this.InitializeComponent();
    }

    /// <summary>
    /// Bindings bypass this wrapper and call GetValue and SetValue directly.
    /// </summary>
    public bool ShowToolbar {
      get { return (bool)this.GetValue(ShowToolbarProperty); }
      set { this.SetValue(ShowToolbarProperty, value); }
    }
  }
}
