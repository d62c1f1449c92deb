/*
 * User control whose button click asks the presetSelector element to browse, discarding whatever
 * Browse returns.
 */
namespace Views
{
  using System.Windows;
  using System.Windows.Controls;

  public sealed partial class PresetButtonContentControl : UserControl
  {
    public PresetButtonContentControl()
    {
      this.InitializeComponent();
    }

    private void Button_Click(object sender, RoutedEventArgs e)
    {
      _ = this.presetSelector.Browse();
    }
  }
}
