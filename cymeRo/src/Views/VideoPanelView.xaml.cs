/*
 * Hosts a video panel whose screen swapping and full-screen exit go through a VideoSyncViewModel
 * taken from DataContext. The constructor attaches a ScreenSelector to the panel and its
 * resources, and each completed selection swaps the source and target screens through the view
 * model.
 */
using zensaNix.VideoPanel;
using System.Windows;
using System.Windows.Controls;

namespace Views
{
    public sealed partial class VideoPanelView : UserControl
    {
        private readonly ScreenSelector screenSelector;

        public VideoPanelView()
        {
            InitializeComponent();
            screenSelector = ScreenSelector.Attach(videoPanel, Resources);
            screenSelector.AddSelectionCompleted(OnScreenSelectionCompleted);
        }

        private VideoSyncViewModel GetViewModel()
        {
            // The cast throws for any other DataContext type, so both handlers rely on the view
            // model being set.
            return (VideoSyncViewModel)DataContext;
        }

        private void OnScreenSelectionCompleted(object sender, ScreenChangedEventArgs e)
        {
            GetViewModel().SwapVideoPanels(e.GetSourceScreen(), e.GetTargetScreen());
        }

        private void VideoPanel_FullScreenWindowDeactivated(object sender, System.EventArgs e)
        {
            GetViewModel().ScreenManager.ExitFullScreen();
        }
    }
}
