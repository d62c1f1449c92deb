using System;
using System.ComponentModel;
using System.Windows;

namespace Views
{
    [Serializer(typeof(AutoUpdateHandler))]
    public sealed partial class AutoUpdateWindow : Window
    {
        private bool cancelOnClose = true;

        public AutoUpdateWindow()
        {
            InitializeComponent();
        }

        private AutoUpdateHandler Handler
        {
            get { return (AutoUpdateHandler)DataContext; }
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Handler is read by casting DataContext, so this needs an AutoUpdateHandler set as
            // the DataContext before Loaded. A null DataContext throws here.
            DependencyPropertyDescriptor.FromProperty(AutoUpdateHandler.IsInProgressProperty, typeof(AutoUpdateHandler)).AddValueChanged(Handler, OnProgressStateChanged);
            DependencyPropertyDescriptor.FromProperty(AutoUpdateHandler.IsProgressKnownProperty, typeof(AutoUpdateHandler)).AddValueChanged(Handler, OnProgressStateChanged);
            Handler.HideUI += OnHideUI;
            // Sync the visibility once by hand, because the value-changed hooks only fire on later
            // changes.
            OnProgressStateChanged(Handler, EventArgs.Empty);
            // Called last so the handler only signals a window whose handlers are already
            // attached.
            Handler.OnUIReady();
        }

        private void OnProgressStateChanged(object sender, EventArgs e)
        {
            // The two indicators never show together. Unknown progress shows the busy indicator,
            // known progress shows the bar, and both are hidden when nothing is in progress.
            busyIndicator.Visibility = Handler.IsInProgress && !Handler.IsProgressKnown ? Visibility.Visible : Visibility.Collapsed;
            progressBar.Visibility = Handler.IsInProgress && Handler.IsProgressKnown ? Visibility.Visible : Visibility.Collapsed;
        }

        private void OnHideUI(object sender, EventArgs e)
        {
            // Must be cleared before Close, since Close runs OnClosing on the spot and reads this
            // flag there.
            cancelOnClose = false;
            Close();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // Unsubscribe first so a HideUI raised while the window is closing cannot call Close
            // again on this window.
            Handler.HideUI -= OnHideUI;
            // A close started by the user cancels the running update, while a close from HideUI
            // leaves it running because cancelOnClose is false by then. CanExecute is checked
            // first, so once the update can no longer be cancelled, closing does nothing further
            // to it.
            if (cancelOnClose && Handler.CancelCommand.CanExecute(null))
            {
                Handler.CancelCommand.Execute(null);
            }
            base.OnClosing(e);
        }
    }
}
