/*
 * Code-behind for a user control that reads its DataContext as a BackgroundStageViewModel; its
 * deactivation handler asks that view model to leave full screen.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using cymeRo.Recorder.ViewModel;

namespace App.Views
{
    public sealed partial class BackgroundStageView : System.Windows.Controls.UserControl
    {
        public BackgroundStageView()
        {
            InitializeComponent();
        }

        BackgroundStageViewModel ViewModel
        {
            // A direct cast: a DataContext of any other non-null type throws InvalidCastException,
            // while null gives null, which the handler's null-conditional call tolerates.
            get { return (BackgroundStageViewModel)DataContext; }
        }

        private void OnFullScreenWindowDeactivated(object sender, EventArgs e)
        {
            ViewModel?.ExitFullScreen();
        }
    }
}
