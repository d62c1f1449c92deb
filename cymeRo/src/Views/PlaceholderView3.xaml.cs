/*
 * User control whose code-behind only loads the content declared in its XAML.
 */
using cymeRo.Recorder.ViewModel;
using System.Windows;
using System.Windows.Controls;

namespace Views
{
    public sealed partial class PlaceholderView3 : UserControl
    {
        public PlaceholderView3()
        {
            InitializeComponent();
        }
    }
}
