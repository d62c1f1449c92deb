/*
 * Code-behind for a user control that only loads its XAML.
 */
namespace Views
{
  using System.Windows.Controls;

  public sealed partial class PlaceholderView2 : UserControl
  {
    public PlaceholderView2()
    {
      this.InitializeComponent();
    }
  }
}
