/*
 * Window showing a help document in a named document viewer, with a HelpDocumentViewModel as data
 * context. On load it grows to a share of its owner's size, re-centres itself and fits the
 * document to the width. It focuses the viewer whenever it becomes visible, and hands hyperlink
 * requests to the view model.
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
using System.Windows.Navigation;


/// <summary>
/// HelpWindow
/// </summary>
public sealed partial class HelpWindow : System.Windows.Window {
    
    public HelpWindow() {
        this.InitializeComponent();
    }
    
    private cymeRo.ViewModel.HelpDocumentViewModel GetViewModel() {
        // Explicit cast: a null DataContext gives null, and a DataContext of another type throws
        // InvalidCastException.
        return ((cymeRo.ViewModel.HelpDocumentViewModel)(DataContext));
    }
    
    private void OnLoaded(object sender, System.Windows.RoutedEventArgs e) {
        if (((System.Windows.Window)(this)).Owner != null) {
            var oldWidth = ActualWidth;
            var oldHeight = ActualHeight;
            // Never shrinks: the window reaches at least 65% of the owner's width and 80% of its
            // height.
            Width = System.Math.Max(Width, Owner.ActualWidth * 0.65);
            Height = System.Math.Max(Height, Owner.ActualHeight * 0.8);
            // Shifts by half the size change so the growth is split across both sides; e.g. if
            // ActualWidth grows by 250, Left moves left by 125.
            Left -= 0.5 * (ActualWidth - oldWidth);
            Top -= 0.5 * (ActualHeight - oldHeight);
        }
        // Runs whether or not there is an owner.
        this.documentViewer.FitToWidth();
    }
    
    private void OnIsVisibleChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e) {
        if (IsVisible) {
            this.documentViewer.Focus();
        }
    }
    
    private void OnRequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e) {
        if ((object)GetViewModel() != null) {
            var viewModel = GetViewModel();
            viewModel.NavigateFromHyperlink(e.Uri);
            // Marking the event handled stops the default hyperlink navigation; with no view model
            // the event is left unhandled.
            e.Handled = true;
        }
    }
}
}
