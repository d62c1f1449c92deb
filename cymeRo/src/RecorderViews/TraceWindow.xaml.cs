/*
 * Shows a log in a text box that keeps following new output until the user scrolls away from the
 * bottom. It also relays a trace view model's requests to the window: Browse is answered by a file
 * selector control and Close closes the window. The handlers move between view models when the
 * DataContext changes. They are removed, and the view model is disposed, when the window closes.
 */
using cymeRo.ViewModel;

namespace RecorderViews
{
    /// <summary>
    /// Interaction logic for TraceWindow.xaml
    /// </summary>
    public sealed partial class TraceWindow
    {
        /// <summary>
        /// Text changes scroll to the end only while this is true, and user scrolling resets it.
        /// </summary>
        private bool autoScroll = true;

        public TraceWindow()
        {
            InitializeComponent();

            // Queued on the dispatcher rather than called directly, so the scroll runs after the
            // constructor has returned.
            this.Dispatcher.BeginInvoke(new System.Action(this.ScrollToBottom));

            this.DataContextChanged += new System.Windows.DependencyPropertyChangedEventHandler(this.TraceWindow_DataContextChanged);
        }

        private TraceWindowViewModel Model
        {
            get { return this.DataContext as TraceWindowViewModel; }
        }

        #region Help Functions

        private void TraceWindow_DataContextChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            var oldValue = e.OldValue as TraceWindowViewModel;
            if (oldValue != null)
            {
                oldValue.Browse -= new System.EventHandler<System.ComponentModel.CancelEventArgs>(this.BrowseRequest);
                oldValue.Close -= new System.EventHandler(this.CloseRequest);
            }

            var newValue = e.NewValue as TraceWindowViewModel;
            if (newValue != null)
            {
                newValue.Browse += new System.EventHandler<System.ComponentModel.CancelEventArgs>(this.BrowseRequest);
                newValue.Close += new System.EventHandler(this.CloseRequest);
            }
        }

        #endregion

        #region Event handling

        protected override void OnClosed(System.EventArgs e)
        {
            if (this.Model != null)
            {
                this.Model.Browse -= new System.EventHandler<System.ComponentModel.CancelEventArgs>(this.BrowseRequest);
                this.Model.Close -= new System.EventHandler(this.CloseRequest);
                this.Model.Dispose();
            }
            base.OnClosed(e);
        }

        private void BrowseRequest(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Cancel is set when the selector's Browse returns false, telling the view model no
            // file was chosen.
            e.Cancel = !fileSelector.Browse();
        }

        private void CloseRequest(object sender, System.EventArgs e)
        {
            this.Close();
        }

        private void LogTextBoxTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (this.autoScroll)
                this.ScrollToBottom();
        }

        private void LogTextBoxScrollChanged(object sender, System.Windows.Controls.ScrollChangedEventArgs e)
        {
            // Only a pure scroll, with no change in content or viewport size, updates the flag.
            // For example, offset 400 plus viewport 100 against extent 500 gives true, so
            // following resumes.
            if (e.ExtentHeightChange == 0 && e.ViewportHeightChange == 0 && e.VerticalChange != 0)
                this.autoScroll = e.VerticalOffset + e.ViewportHeight >= e.ExtentHeight;
        }

        #endregion

        #region Scrolling

        private void ScrollToBottom()
        {
            outputTextBox.ScrollToVerticalOffset(double.MaxValue);
        }

        #endregion
    }
}
