/*
 * Defines a user control that only loads its markup: the constructor calls InitializeComponent,
 * which loads the relative resource once, guarded by contentLoaded.
 */
namespace Recorder.Views {
    using System;
    using System.CodeDom.Compiler;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Windows;
    using System.Windows.Controls;

    public sealed class InfoView : UserControl, System.Windows.Markup.IComponentConnector {
        private bool contentLoaded;

        public InfoView() {
            this.InitializeComponent();
        }

        [DebuggerNonUserCode, GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent() {
            if (this.contentLoaded) {
                return;
            }
            this.contentLoaded = true;
            Uri resourceLocator = new Uri(dk.cjv(-1276035057), UriKind.Relative);
            Application.LoadComponent(this, resourceLocator);
        }

        [EditorBrowsable(EditorBrowsableState.Never), GeneratedCode("PresentationBuildTasks", "4.0.0.0"), DebuggerNonUserCode]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
            // No element of this view is wired, so every connection id just marks the content as
            // loaded.
            this.contentLoaded = true;
        }
    }
}
