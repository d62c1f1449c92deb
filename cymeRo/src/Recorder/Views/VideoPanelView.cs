/*
 * User control hosting a named video panel whose screen events are forwarded to the
 * VideoPanelViewModel in its data context. The constructor builds a VideoPanelController from that
 * panel and the control's resources and registers OnScreenEvent with it through lky. Each event's
 * glc() screen and gld() value go to the view model's lpu, and deactivating the full-screen window
 * calls hyk on the view model's ScreenManager.
 */
namespace Recorder.Views {
using System;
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
/// VideoPanelView
/// </summary>
public sealed partial class VideoPanelView : System.Windows.Controls.UserControl {
    
    private readonly VideoPanelController controller;
    
    public VideoPanelView() {
        this.InitializeComponent();
        // Must follow InitializeComponent, which creates videoPanel and fills Resources.
        this.controller = VideoPanelController.lkq(videoPanel, this.Resources);
        this.controller.lky(new System.EventHandler<ScreenEventArgs>(this.OnScreenEvent));
    }
    
    private VideoPanelViewModel GetViewModel() {
        // Explicit cast: a null DataContext gives null, and a DataContext of another type throws
        // InvalidCastException.
        return ((VideoPanelViewModel)(DataContext));
    }
    
    private void OnScreenEvent(object sender, ScreenEventArgs e) {
        var viewModel = GetViewModel();
        zensaNix.VideoPanel.VideoPanelScreen screen = e.glc();
        viewModel.lpu(screen, e.gld());
    }
    
    private void OnFullScreenWindowDeactivated(object sender, System.EventArgs e) {
        this.GetViewModel().ScreenManager.hyk();
    }
}
}
