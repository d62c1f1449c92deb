/*
 * Answers the bound RecorderViewModel's ShowCalibrationWizard event by opening a modal
 * CalibrationWizardWindow. The window is owned by the window hosting this view, and the event's
 * value becomes its DataContext. The handler moves from the old view model to the new one whenever
 * the DataContext changes.
 */
using System;
using System.Windows;
using cymeRo.Recorder.ViewModel;

namespace RecorderViews
{
    /// <summary>
    /// Interaction logic for CalibrationPane.xaml
    /// </summary>
    public sealed partial class RecorderView
    {
        public RecorderView()
        {
            InitializeComponent();
        }

        RecorderViewModel ViewModel
        {
            get { return this.DataContext as RecorderViewModel; }
        }

        /// <summary>
        /// Detaching from the old view model stops a replaced model from still opening wizards
        /// through this view.
        /// </summary>
        private void RecorderView_OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            RecorderViewModel oldRecorderViewModel = e.OldValue as RecorderViewModel;
            if (oldRecorderViewModel != null)
            {
                oldRecorderViewModel.ShowCalibrationWizard -= OpenCalibrationWizard;
            }
            RecorderViewModel newRecorderViewModel = e.NewValue as RecorderViewModel;
            if (newRecorderViewModel != null)
            {
                newRecorderViewModel.ShowCalibrationWizard += OpenCalibrationWizard;
            }
        }

        private void OpenCalibrationWizard(object sender, RecordingResultsEventArgs e)
        {
            // BeginInvoke queues the dialog on this view's dispatcher thread, so the event can be
            // raised from any thread and its raiser does not wait for the modal dialog to close.
            this.Dispatcher.BeginInvoke(new Action(delegate
            {
                CalibrationWizardWindow wnd = new CalibrationWizardWindow();
                wnd.Owner = Window.GetWindow(this);
                wnd.DataContext = e.GetValue();
                wnd.ShowDialog();
            }));
        }
    }
}
