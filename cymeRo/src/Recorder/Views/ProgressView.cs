/*
 * Defines a user control that loads its markup once when constructed. It can also turn a handler
 * name into a delegate bound to this instance, while Connect wires no elements.
 */
namespace Recorder.Views {
    using System;
    using System.CodeDom.Compiler;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Windows;
    using System.Windows.Controls;

    public sealed class ProgressView : UserControl, System.Windows.Markup.IComponentConnector {
        private bool contentLoaded;

        public ProgressView() {
            this.InitializeComponent();
        }

        [DebuggerNonUserCode, GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent() {
            if (this.contentLoaded) {
                return;
            }
            this.contentLoaded = true;
            Uri resourceLocator = new Uri(dk.cjv(-1276035148), UriKind.Relative);
            Application.LoadComponent(this, resourceLocator);
        }

        [DebuggerNonUserCode, GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        internal Delegate CreateHandlerDelegate(Type delegateType, string handler) {
            // Resolves the named method on this view and binds it to the given delegate type, and
            // throws if the name matches no suitable method.
            return Delegate.CreateDelegate(delegateType, this, handler);
        }

        [EditorBrowsable(EditorBrowsableState.Never), GeneratedCode("PresentationBuildTasks", "4.0.0.0"), DebuggerNonUserCode]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
            // Every connection id only sets the loaded flag.
            this.contentLoaded = true;
        }
    }
}
