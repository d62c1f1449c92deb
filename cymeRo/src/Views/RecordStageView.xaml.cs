/*
 * Watches the RecordStageViewModel in DataContext and, whenever its PerformanceIssues property
 * changes, rebuilds part of a banner text block as a bulleted list. It also passes full-screen
 * window deactivation to the view model, and a hyperlink click to the host window's tab selection.
 */
using cymeRo.Recorder.ViewModel;
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace Views
{
    public sealed partial class RecordStageView : UserControl
    {
        public RecordStageView()
        {
            this.InitializeComponent();

            DataContextChanged += RecordStageControl_DataContextChanged;
        }

        RecordStageViewModel RecordStageViewModel => (RecordStageViewModel)DataContext;

        /// <summary>
        /// Both reads see the new DataContext, so removing before adding keeps that view model from
        /// holding this handler twice.
        /// </summary>
        private void RecordStageControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var currentRecordStageViewModel = DataContext as RecordStageViewModel;
            if (currentRecordStageViewModel is not null)
            {
                currentRecordStageViewModel.PropertyChanged -= RecordStageViewModel_PropertyChanged;
            }

            if (DataContext is RecordStageViewModel recordStageViewModel)
            {
                recordStageViewModel.PropertyChanged += RecordStageViewModel_PropertyChanged;
            }
        }

        private void RecordStageViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(RecordStageViewModel.PerformanceIssues))
            {
                OnPerformanceIssuesChanged();
            }
        }

        void OnPerformanceIssuesChanged()
        {
            // The second Span in the banner holds the issue list; ElementAt throws if the banner
            // has fewer than two spans.
            var issuesSpan = banner.TextInlines.OfType<Span>().ElementAt(1);
            // Clearing first means each change rebuilds the list instead of appending; with no
            // matching view model the span stays empty.
            issuesSpan.Inlines.Clear();

            if (DataContext is RecordStageViewModel vm)
            {
                issuesSpan.Inlines.Add(new LineBreak());
                foreach (var issue in vm.PerformanceIssues)
                {
                    // Each issue gets its own bulleted line, so two issues produce break, bullet
                    // one, break, bullet two, break.
                    issuesSpan.Inlines.Add(new Run("・" + issue));
                    issuesSpan.Inlines.Add(new LineBreak());
                }
            }
        }

        void VideoPanel_FullScreenWindowDeactivated(object sender, EventArgs e)
        {
            // Ignores the event when DataContext is null, but a DataContext of another type makes
            // the cast throw.
            RecordStageViewModel?.ExitFullScreen();
        }

        /// <summary>
        /// This assumes the hosting window is a MainWindow; any other host makes the cast throw.
        /// The settings tab is the recorder's second ribbon tab, as the older record stage's view
        /// selects its second key.
        /// </summary>
        void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            ((MainWindow)Window.GetWindow(this)).SelectTabByResourceKey(ResourceKeys.ResourceKey2);
        }
    }
}
