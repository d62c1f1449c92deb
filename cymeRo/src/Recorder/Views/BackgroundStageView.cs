namespace Recorder.Views {
    using cymeRo.Recorder.ViewModel;
    using zensaNix.VideoPanel;
    using System;
    using System.CodeDom.Compiler;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Windows;
    using System.Windows.Controls;

    public sealed class BackgroundStageView : UserControl, System.Windows.Markup.IComponentConnector {
        private bool contentLoaded;

        public BackgroundStageView() {
            this.InitializeComponent();
        }

        private BackgroundStageViewModel GetViewModel() => 
            ((BackgroundStageViewModel) base.DataContext);

        private void OnFullScreenWindowDeactivated(object sender, EventArgs e) {
            BackgroundStageViewModel viewModel = this.GetViewModel();
            if (viewModel != null) {
                viewModel.ExitFullScreen();
            }
        }

        [GeneratedCode("PresentationBuildTasks", "4.0.0.0"), DebuggerNonUserCode]
        public void InitializeComponent() {
            if (this.contentLoaded) {
                return;
            }
            this.contentLoaded = true;
            Uri resourceLocator = new Uri(dk.cjv(-1275993544), UriKind.Relative);
            Application.LoadComponent(this, resourceLocator);
        }

        [DebuggerNonUserCode, GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        internal Delegate CreateBackgroundHandlerDelegate(Type delegateType, string handler) {
            return Delegate.CreateDelegate(delegateType, this, handler);
        }

        [EditorBrowsable(EditorBrowsableState.Never), GeneratedCode("PresentationBuildTasks", "4.0.0.0"), DebuggerNonUserCode]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
            if (connectionId == 1) {
                ((VideoPanel) target).FullScreenWindowDeactivated += new EventHandler(this.OnFullScreenWindowDeactivated);
            } else {
                this.contentLoaded = true;
            }
        }
    }
}
