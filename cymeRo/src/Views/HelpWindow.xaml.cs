/*
 * Sizes the window against its owner when it loads, fits the document viewer to its width, focuses
 * the viewer each time the window becomes visible, and hands hyperlink navigation to the
 * HelpDocumentViewModel in DataContext.
 */
using cymeRo.ViewModel;

namespace Views { 
    using System;
    using System.Security.Permissions;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Navigation;
    using System.Windows.Threading;
    
    
    /// <summary>
    /// HelpWindow
    /// </summary>
    [Serializer(typeof(HelpDocumentViewModel))]
    public sealed partial class HelpWindow : System.Windows.Window {

        public HelpWindow() {
            InitializeComponent();
        }

        /// <summary>
        /// A null DataContext returns null, while a DataContext of another type makes the cast
        /// throw.
        /// </summary>
        private HelpDocumentViewModel GetViewModel() {
            return (HelpDocumentViewModel)DataContext;
        }

        private void OnLoaded(object sender, RoutedEventArgs e) {
            if (Owner != null) {
                var oldWidth = ActualWidth;
                var oldHeight = ActualHeight;
                // With a 1000×800 owner and a 400×300 window, Width becomes 650 and Height 640;
                // Left and Top then shift back by half of the growth read from ActualWidth and
                // ActualHeight.
                Width = Math.Max(Width, Owner.ActualWidth*0.65);
                Height = Math.Max(Height, Owner.ActualHeight*0.8);
                Left -= 0.5*(ActualWidth - oldWidth);
                Top -= 0.5*(ActualHeight - oldHeight);
            }

            documentViewer.FitToWidth();
        }

        private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e) {
            if (IsVisible) {
                documentViewer.Focus();
            }
        }

        private void OnRequestNavigate(object sender, RequestNavigateEventArgs e) {
            // The event is marked handled only when a view model exists, so without one it keeps
            // routing.
            if (GetViewModel() != null) {
                GetViewModel().NavigateFromHyperlink(e.Uri);
                e.Handled = true;
            }
        }

    }
}
