/*
 * A user control wrapping a video panel. When that panel's full-screen window is deactivated, the
 * control asks the panel's data context to leave full screen.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using cymeRo.Player;
using cymeRo.Player.Model;
using cymeRo.Player.ViewModel;
using zensaNix.VideoPanel;

namespace Views
{
    /// <summary>
    /// Interaction logic for VideoFullScreenView.xaml
    /// </summary>
    public sealed partial class FullScreenVideoView : UserControl
    {
        public FullScreenVideoView()
        {
            InitializeComponent();
        }

        private void _VideoPanel_FullScreenWindowDeactivated(object sender, EventArgs e)
        {
            // The cast throws if the DataContext is set to anything but a ScreenManager. A null
            // DataContext passes, and the ?. call is then skipped.
            var fsm = (ScreenManager)_VideoPanel.DataContext;
            fsm?.ExitFullScreen();
        }
    }
}
