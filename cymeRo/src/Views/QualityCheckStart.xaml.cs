/*
 * User control whose constructor only loads its XAML-defined content.
 */
using System.Windows.Controls;

namespace Views {
    public sealed partial class BlankView : UserControl {
        public BlankView() { InitializeComponent(); }
    }
}
