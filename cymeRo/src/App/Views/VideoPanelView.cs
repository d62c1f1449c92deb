/*
 * Builds a VideoPanelController over videoPanel and the view's Resources, and forwards its
 * screen-swap event to the view model's SwapVideoScreens. When the full-screen window is
 * deactivated, the view calls eaw on the view model's ScreenManager.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;

namespace App.Views
{
    public sealed partial class VideoPanelView : UserControl
    {
        private readonly VideoPanelController controller;

        public VideoPanelView()
        {
            InitializeComponent();
            controller = VideoPanelController.lsz(videoPanel, Resources);
            controller.lth(new EventHandler<ScreenEventArgs>(OnScreensSwapped));
        }

        /// <summary>
        /// DataContext is cast on every call, so a DataContext of another type throws
        /// InvalidCastException.
        /// </summary>
        private dje_zC7RJYVCP6WD25LV6LT3SVYBH4GEWM7H2KA_ejd ViewModel() => (dje_zC7RJYVCP6WD25LV6LT3SVYBH4GEWM7H2KA_ejd) DataContext;

        private void OnScreensSwapped(object sender, ScreenEventArgs e)
        {
            ViewModel().SwapVideoScreens(e.efm(), e.efn());
        }

        private void OnFullScreenWindowDeactivated(object sender, EventArgs e)
        {
            ViewModel().ScreenManager.eaw();
        }
    }
}
