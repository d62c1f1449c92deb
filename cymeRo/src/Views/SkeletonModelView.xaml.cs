/*
 * A user control with no code beyond loading its markup.
 */
using System.Windows;
using System.Windows.Controls;
using cymeRo.Player.ViewModel;

namespace Views
{
    public sealed partial class ResourceLoaderView : UserControl
    {
        public ResourceLoaderView()
        {
            InitializeComponent();
        }
    }
}
