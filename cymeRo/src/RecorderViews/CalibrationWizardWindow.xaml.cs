/*
 * Code-behind for a window that hands its work to a calibration view model. Its Loaded handler
 * starts the view model's Run. Whenever the DataContext changes, it moves its handler for the
 * Cancel event from the old view model to the new one, so a Cancel from the current view model
 * closes the window.
 */
namespace RecorderViews
{
    /// <summary>
    /// Interaction logic for CalibrationWizardWindow.xaml
    /// </summary>
    public sealed partial class CalibrationWizardWindow
    {
        public CalibrationWizardWindow()
        {
            this.InitializeComponent();
        }

        private cymeRo.Recorder.ViewModel.CalibrationWizardViewModel ViewModel
        {
            // The "as" cast yields null when no DataContext is set or it is another type, so every
            // caller checks for null.
            get { return this.DataContext as cymeRo.Recorder.ViewModel.CalibrationWizardViewModel; }
        }

        private void CalibrationWizardWindow_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            if (this.ViewModel != null)
                this.ViewModel.Run();
        }

        #region Event hangling

        private void CalibrationWizardWindow_DataContextChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            var oldValue = e.OldValue as cymeRo.Recorder.ViewModel.CalibrationWizardViewModel;
            // Detaching from the old view model keeps a replaced view model from closing this
            // window, and stops its event from keeping the window referenced.
            if (oldValue != null)
                oldValue.Cancel -= new System.EventHandler<System.EventArgs>(this.ViewModel_Closed);

            var newValue = e.NewValue as cymeRo.Recorder.ViewModel.CalibrationWizardViewModel;
            if (newValue != null)
                newValue.Cancel += new System.EventHandler<System.EventArgs>(this.ViewModel_Closed);
        }

        private void ViewModel_Closed(object sender, System.EventArgs e)
        {
            this.Close();
        }

        #endregion
    }
}
