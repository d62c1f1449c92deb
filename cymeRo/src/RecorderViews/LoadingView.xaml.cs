/*
 * Code-behind for the loading view; it only loads its XAML.
 */
namespace RecorderViews
{
    public sealed partial class LoadingView
    {
        public LoadingView()
        {
            InitializeComponent();
        }
    }
}
