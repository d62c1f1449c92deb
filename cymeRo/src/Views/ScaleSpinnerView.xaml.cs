/*
 * Spinner control that, on losing focus, writes its value into the camera Scale of the
 * VideoSyncViewModel found on the nearest enclosing VideoPanelView.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using zensaNix;
using zensaNix.VideoPanel;

namespace Views
{
    public sealed partial class ScaleSpinnerView : UserControl
    {
        public ScaleSpinnerView()
        {
            InitializeComponent();
        }

        private void Spinner_LostFocus(object sender, RoutedEventArgs e)
        {
            var viewModel = ControlHelper.FindVisualAncestor<VideoPanelView>(this)?.DataContext as VideoSyncViewModel;
            if (viewModel != null)
            {
                // The write is queued on the dispatcher instead of being made inside the focus
                // event.
                this.Dispatcher.BeginInvoke(new Action(() => viewModel.CameraParameters.Scale = spinner.Value));
            }
        }
    }
}
