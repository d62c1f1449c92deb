namespace b {
    using System;


    /// <summary>
    ///DistributedRecordingResultsWindow
    ///</summary>
    public sealed class DistributedRecordingResultsWindow : System.Windows.Window, System.Windows.Markup.IComponentConnector {

        private bool _contentLoaded;

        public DistributedRecordingResultsWindow() {
            this.InitializeComponent();
        }

        private cymeRo.Recorder.ViewModel.DistributedRecordingResultsViewModel ViewModel {
            get {
                return (cymeRo.Recorder.ViewModel.DistributedRecordingResultsViewModel)this.DataContext;
            }
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e) {
            if (this.ViewModel != null) {
                e.Cancel = !this.ViewModel.TryCancel();
            }
            base.OnClosing(e);
        }

        protected override void OnClosed(System.EventArgs e) {
            base.OnClosed(e);
            if (this.ViewModel != null) {
                this.ViewModel.Dispose();
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent() {
            if ((this._contentLoaded == true)) {
                return;
            }
            this._contentLoaded = true;
            System.Uri resourceLocater = new System.Uri(StringLookup.cgg(89935859), System.UriKind.Relative);
            System.Windows.Application.LoadComponent(this, resourceLocater);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        internal System.Delegate CreateHandler(System.Type delegateType, string handler) {
            return System.Delegate.CreateDelegate(delegateType, this, handler);
        }

        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
            this._contentLoaded = true;
        }
    }
}
