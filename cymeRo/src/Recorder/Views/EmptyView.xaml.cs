using System.Windows.Controls;

namespace Recorder.Views;

/// <summary>
/// Interaction logic for EmptyView.xaml
/// </summary>
public sealed partial class EmptyView : UserControl
{
    /// <summary>
    /// Placeholder with no behaviour beyond loading its markup.
    /// </summary>
    public EmptyView()
    {
        InitializeComponent();
    }
}
