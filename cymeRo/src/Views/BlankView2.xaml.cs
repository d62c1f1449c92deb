/*
 * Empty user control whose code-behind only loads its XAML content.
 */
using System.Windows.Controls;

namespace Views
{
    public sealed partial class BlankView2 : UserControl
    {
        public BlankView2()
        {
            InitializeComponent();
        }
    }
}
