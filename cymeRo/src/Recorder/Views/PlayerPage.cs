using System;
using System.Diagnostics;
using System.ComponentModel;
using System.Windows.Markup;
using System.CodeDom.Compiler;
using zensaNix.VideoPanel;
using cymeRo.Player.ViewModel;
using System.Windows;

namespace Recorder.Views {
    public sealed class PlayerPage : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector {
        VideoPanel panel;
        bool _contentLoaded;

        public PlayerPage() {
            this.InitializeComponent();
        }
        
        [System.Diagnostics.DebuggerNonUserCode()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent() {
            if (this._contentLoaded) {
                return;
            }
            this._contentLoaded = true;
            System.Uri resourceLocater = new System.Uri(ResourceLookup.GetString(589186934), System.UriKind.Relative);
            Application.LoadComponent(this, resourceLocater);
        }

        [System.Diagnostics.DebuggerNonUserCode()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        internal System.Delegate CreatePlayerHandler(System.Type delegateType, string handler) {
            return System.Delegate.CreateDelegate(delegateType, this, handler);
        }

        [System.Diagnostics.DebuggerNonUserCode()]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
            if (connectionId == 1) {
                this.panel = (VideoPanel)target;
                this.panel.FullScreenWindowDeactivated += (sender, e) => ((ScreenManager)this.panel.DataContext)?.ExitFullScreen();
                return;
            }
            this._contentLoaded = true;
        }
    }
}
