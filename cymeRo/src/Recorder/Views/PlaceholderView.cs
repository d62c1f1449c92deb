/*
 * Defines a user control whose constructor loads its markup resource once, with contentLoaded set
 * before the load so that a repeated call returns at once.
 */
namespace Recorder.Views {
    using zensaNix;
    using System;
    using System.CodeDom.Compiler;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Windows;
    using System.Windows.Controls;

    public sealed class PlaceholderView : UserControl, System.Windows.Markup.IComponentConnector {
        private bool contentLoaded;

        public PlaceholderView() {
            this.InitializeComponent();
        }

        [DebuggerNonUserCode, GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent() {
            if (this.contentLoaded) {
                return;
            }
            this.contentLoaded = true;
            Uri resourceLocator = new Uri(dk.cjv(-1276034115), UriKind.Relative);
            Application.LoadComponent(this, resourceLocator);
        }

        [EditorBrowsable(EditorBrowsableState.Never), GeneratedCode("PresentationBuildTasks", "4.0.0.0"), DebuggerNonUserCode]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
            // Whatever id arrives, nothing is wired, and the view is only flagged as loaded.
            this.contentLoaded = true;
        }
    }
}
