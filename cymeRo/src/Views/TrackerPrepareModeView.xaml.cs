/*
 * Code-behind of a UserControl that does nothing beyond loading its XAML in the constructor.
 */
using System.Windows;
using System.Windows.Controls;

namespace Views
{
    /// <summary>
    /// Interaction logic for TrackerPrepareModeView.xaml.
    /// </summary>
    public sealed partial class TrackerPrepareModeView : UserControl
    {
        public TrackerPrepareModeView()
        {
            InitializeComponent();
        }
    }
}
