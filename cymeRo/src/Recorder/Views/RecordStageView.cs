namespace Recorder.Views {
    using cymeRo.Recorder.ViewModel;
    using zensaNix.VideoPanel;
    using System;
    using System.CodeDom.Compiler;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Documents;

    public sealed class RecordStageView : UserControl, System.Windows.Markup.IComponentConnector {
        private IssueTextBlock issueText;
        private bool contentLoaded;

        public RecordStageView() {
            this.InitializeComponent();
            DataContextChanged += delegate (object sender, DependencyPropertyChangedEventArgs e) {
                RecordStageViewModel dataContext = DataContext as RecordStageViewModel;
                if (dataContext != null) {
                    dataContext.PropertyChanged -= new PropertyChangedEventHandler(this.OnViewModelPropertyChanged);
                }
                if (DataContext is RecordStageViewModel) {
                    dataContext.PropertyChanged += new PropertyChangedEventHandler(this.OnViewModelPropertyChanged);
                }
            };
        }

        private RecordStageViewModel GetViewModel() => 
            ((RecordStageViewModel) base.DataContext);

        private void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e) {
            if (e.PropertyName == dk.cjv(-1275994394)) {
                this.UpdatePerformanceIssues();
            }
        }

        [GeneratedCode("PresentationBuildTasks", "4.0.0.0"), DebuggerNonUserCode]
        public void InitializeComponent() {
            if (this.contentLoaded) {
                return;
            }
            this.contentLoaded = true;
            Uri resourceLocator = new Uri(dk.cjv(-1275994609), UriKind.Relative);
            Application.LoadComponent(this, resourceLocator);
        }

        private void UpdatePerformanceIssues() {
            Span span = this.issueText.IssueInlines.OfType<Span>().ElementAt<Span>(1);
            span.Inlines.Clear();
            RecordStageViewModel dataContext = base.DataContext as RecordStageViewModel;
            if (dataContext != null) {
                span.Inlines.Add(new LineBreak());
                foreach (string str in dataContext.PerformanceIssues) {
                    span.Inlines.Add(new Run(dk.cjv(-1275994594) + str));
                    span.Inlines.Add(new LineBreak());
                }
            }
        }

        private void OnPerformanceLinkClick(object sender, RoutedEventArgs e) {
            ((ShellWindow) Window.GetWindow(this)).ShowPane(PaneKind.Performance);
        }

        private void OnFullScreenWindowDeactivated(object sender, EventArgs e) {
            RecordStageViewModel viewModel = this.GetViewModel();
            if (viewModel != null) {
                viewModel.ExitFullScreen();
            }
        }

        [DebuggerNonUserCode, GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        internal Delegate CreateRecordHandlerDelegate(Type delegateType, string handler) {
            return Delegate.CreateDelegate(delegateType, this, handler);
        }

        [DebuggerNonUserCode, GeneratedCode("PresentationBuildTasks", "4.0.0.0"), EditorBrowsable(EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
            switch (connectionId) {
                case 1:
                    ((VideoPanel) target).FullScreenWindowDeactivated += new EventHandler(this.OnFullScreenWindowDeactivated);
                    return;

                case 2:
                    ((Hyperlink) target).Click += new RoutedEventHandler(this.OnPerformanceLinkClick);
                    return;

                case 3:
                    this.issueText = (IssueTextBlock) target;
                    return;
            }
            this.contentLoaded = true;
        }
    }
}
