/*
 * Ties a results window's lifetime to its view model. Closing goes ahead only when the view model
 * agrees to cancel, and after the window closes the view model is disposed.
 */
namespace RecorderViews
{
    /// <summary>
    /// Interaction logic for DistributedResultsWindow.xaml
    /// </summary>
    public sealed partial class DistributedResultsWindow
    {
        public DistributedResultsWindow()
        {
            InitializeComponent();
        }

        private cymeRo.Recorder.ViewModel.DistributedRecordingResultsViewModel ViewModel
        {
            // A direct cast: a DataContext of another type throws, while an unset one gives null.
            get { return (cymeRo.Recorder.ViewModel.DistributedRecordingResultsViewModel)this.DataContext; }
        }
        #region event handling

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            if (this.ViewModel != null)
                e.Cancel = !this.ViewModel.TryCancel();

            base.OnClosing(e);
        }

        protected override void OnClosed(System.EventArgs e)
        {
            base.OnClosed(e);

            if (this.ViewModel != null) this.ViewModel.Dispose();
        }
        #endregion


    }
}
