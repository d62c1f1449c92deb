using System;
using System.Diagnostics;
using System.ComponentModel;
using System.Windows.Markup;
using System.CodeDom.Compiler;
using System.Windows.Controls;
using System.Windows;
using zensaNix.VideoPanel;
using cymeRo.Recorder.ViewModel;
using System.Windows.Documents;
using System.Linq;
using cymeRo.Player.ViewModel;

namespace Recorder.Views {
    public sealed class RecordStagePage : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector {
        global::RecordStageViewModel PerformanceWarningParagraph;
        bool _contentLoaded;

        public RecordStagePage() {
            this.InitializeComponent();
            this.DataContextChanged += Player_DataContextChanged;
        }

        cymeRo.Recorder.ViewModel.RecordStageViewModel RecordStage => (cymeRo.Recorder.ViewModel.RecordStageViewModel)DataContext;

        void Player_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e) {
            var oldValue = DataContext as cymeRo.Recorder.ViewModel.RecordStageViewModel;
            if (null != oldValue)
                oldValue.PropertyChanged -= DataContext_PropertyChanged;
            if (DataContext is cymeRo.Recorder.ViewModel.RecordStageViewModel) {
                RecordStage.PropertyChanged += DataContext_PropertyChanged;
            }
        }

        void DataContext_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e) {
            if (e.PropertyName == nameof(cymeRo.Recorder.ViewModel.RecordStageViewModel.PerformanceIssues))
                UpdatePerformanceIssues();
        }

        void UpdatePerformanceIssues() {
            Span sp = PerformanceWarningParagraph.Inlines.OfType<Span>().ElementAt(1);
            sp.Inlines.Clear();

            if (DataContext is cymeRo.Recorder.ViewModel.RecordStageViewModel vm) {
                sp.Inlines.Add(new LineBreak());
                foreach (string issue in vm.PerformanceIssues) {
                    sp.Inlines.Add(new Run("• " + issue));
                    sp.Inlines.Add(new LineBreak());
                }
            }
        }

        void HyperlinkClick(object sender, RoutedEventArgs e) {
            ((MainWindow)Window.GetWindow(this)).OpenSettingByFocusVerb(ViewMode.Calibration);
        }

        void panel_FullScreenDeactivated(object sender, System.EventArgs e) {
            RecordStage?.ExitFullScreen();
        }

        [System.Diagnostics.DebuggerNonUserCode()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent() {
            if (this._contentLoaded) {
                return;
            }
            this._contentLoaded = true;
            System.Uri resourceLocater = new System.Uri(ResourceLookup.GetString(589207509), System.UriKind.Relative);
            Application.LoadComponent(this, resourceLocater);
        }

        [System.Diagnostics.DebuggerNonUserCode()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        internal System.Delegate CreateRecordHandler(System.Type delegateType, string handler) {
            return System.Delegate.CreateDelegate(delegateType, this, handler);
        }

        [System.Diagnostics.DebuggerNonUserCode()]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
            switch (connectionId) {
            case 1:
                ((VideoPanel)target).FullScreenWindowDeactivated += panel_FullScreenDeactivated;
                return;
            case 2:
                ((Hyperlink)target).Click += HyperlinkClick;
                return;
            case 3:
                this.PerformanceWarningParagraph = (global::RecordStageViewModel)target;
                return;
            default:
                this._contentLoaded = true;
                return;
            }
        }
    }
}
