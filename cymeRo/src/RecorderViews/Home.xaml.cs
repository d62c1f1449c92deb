/*
 * Opens pairing and merge-video wizards as modal dialogs, owned by the hosting window, when the
 * bound HomePageViewModel raises the matching events. The value in the event args becomes each
 * wizard's DataContext. After the pairing wizard closes, the view model is told that pairing
 * finished. The view also hands record opening to a file picker and removes records from the
 * recent list through a routed command.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using cytaRia;
using cymeRo.HomePage.ViewModel;
using cymeRo.Records.ViewModel;
using zensaNix;

namespace RecorderViews
{
    /// <summary>
    /// Interaction logic for Home.xaml
    /// </summary>
    public sealed partial class HomePageView
    {
        public HomePageView()
        {
            InitializeComponent();
        }

        private HomePageViewModel _homePageViewModel => DataContext as HomePageViewModel;

        /// <summary>
        /// Handlers are attached to whichever HomePageViewModel is the DataContext after the
        /// change; a null or different DataContext attaches nothing.
        /// </summary>
        void Home_OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (_homePageViewModel != null)
            {
                _homePageViewModel.ShowPairingWizard += Home_ShowPairingWizard;
                _homePageViewModel.ShowMergeVideosWizard += HomePageViewModel_ShowMergeVideosWizard;
            }
        }

        private void Home_ShowPairingWizard(object sender, RecordingResultsEventArgs e)
        {
            // ShowDialog blocks until the wizard closes, so OnPairingFinished runs only
            // afterwards, on the view model found in the DataContext at that moment.
            this.Dispatcher.BeginInvoke(new Action(delegate
            {
                PairingWizardWindow wnd = new PairingWizardWindow();
                wnd.DataContext = e.GetValue();
                wnd.Owner = Window.GetWindow(this);
                wnd.ShowDialog();
                _homePageViewModel.OnPairingFinished();
            }));
        }

        private void HomePageViewModel_ShowMergeVideosWizard(object sender, RecordingResultsEventArgs e)
        {
            this.Dispatcher.BeginInvoke(new Action(delegate
            {
                MergeVideosWindow wnd = new MergeVideosWindow();
                wnd.DataContext = e.GetValue();
                wnd.Owner = Window.GetWindow(this);
                wnd.ShowDialog();
            }));
        }

        private void Home_OnClickOpenRecord(object sender, RoutedEventArgs e)
        {
            bool browsed = this._filePicker1.Browse();
        }

        /// <summary>
        /// The command parameter must be a RecordViewModel, and a HomePageViewModel must be bound;
        /// otherwise nothing is removed. The event is still marked handled, so it does not route
        /// further.
        /// </summary>
        private void Home_OnClickOpenRecordingFolder(object sender, ExecutedRoutedEventArgs e)
        {
            var viewModel = e.Parameter as RecordViewModel;
            if (_homePageViewModel != null && viewModel != null) _homePageViewModel.RemoveRecentRecord(viewModel);
            e.Handled = true;
        }
    }
}
