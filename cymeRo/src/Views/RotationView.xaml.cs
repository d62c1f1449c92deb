/*
 * User control that exposes two double dependency properties, XAngle and YAngle, each defaulting
 * to 0.0 and wrapped by plain CLR properties.
 */
namespace Views {
  /// <summary>
  /// Interaction logic for RotationView.xaml
  /// </summary>
  public sealed partial class RotationView : System.Windows.Controls.UserControl {
    /// <summary>
    /// No change callback is registered, so setting an angle only stores the value.
    /// </summary>
    public static readonly System.Windows.DependencyProperty XAngleProperty = System.Windows.DependencyProperty.Register("XAngle", typeof(double), typeof(RotationView), new System.Windows.PropertyMetadata(0.0));
    public static readonly System.Windows.DependencyProperty YAngleProperty = System.Windows.DependencyProperty.Register("YAngle", typeof(double), typeof(RotationView), new System.Windows.PropertyMetadata(0.0));

    public RotationView() {
      this.InitializeComponent();
    }

    public double XAngle {
      // Bindings call GetValue and SetValue directly, so logic added to these wrappers would be
      // skipped.
      get { return (double)GetValue(XAngleProperty); }
      set { SetValue(XAngleProperty, value); }
    }

    public double YAngle {
      get { return (double)GetValue(YAngleProperty); }
      set { SetValue(YAngleProperty, value); }
    }
  }
}
