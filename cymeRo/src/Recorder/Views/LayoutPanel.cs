/*
 * User control whose content and behaviour are defined entirely in its XAML markup.
 */
namespace Recorder.Views {
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Ink;
using System.Windows.Markup;
using System.Windows.Media.Animation;
using System.Windows.Media.Media3D;
using System.Windows.Media.TextFormatting;


/// <summary>
/// LayoutPanel
/// </summary>
public sealed partial class LayoutPanel : System.Windows.Controls.UserControl {
    
    public LayoutPanel() {
        // Loads the markup; elements declared there exist only after this returns.
        this.InitializeComponent();
    }
}
}
