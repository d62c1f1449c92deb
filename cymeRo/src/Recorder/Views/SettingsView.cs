/*
 * Defines a user control for settings that loads its markup once when constructed. Connect wires
 * no elements, and CreateHandlerDelegate can bind a named method of this view to a delegate type.
 */
namespace Recorder.Views {
    using cymeRo.Properties;
    using System;
    using System.CodeDom.Compiler;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Windows;
    using System.Windows.Controls;

    public sealed class SettingsView : UserControl, System.Windows.Markup.IComponentConnector {
        private bool contentLoaded;

        public SettingsView() {
            this.InitializeComponent();
        }

        [DebuggerNonUserCode, GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent() {
            if (this.contentLoaded) {
                return;
            }
            this.contentLoaded = true;
            Uri resourceLocator = new Uri(dk.cjv(-1275994822), UriKind.Relative);
            Application.LoadComponent(this, resourceLocator);
        }

        [DebuggerNonUserCode, GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        internal Delegate CreateHandlerDelegate(Type delegateType, string handler) {
            // Looks up the handler by name on this instance and throws if the method is missing or
            // its signature does not fit the delegate type.
            return Delegate.CreateDelegate(delegateType, this, handler);
        }

        [EditorBrowsable(EditorBrowsableState.Never), GeneratedCode("PresentationBuildTasks", "4.0.0.0"), DebuggerNonUserCode]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
            // This view connects no elements, so every connection id only marks the content as
            // loaded.
            this.contentLoaded = true;
        }
    }
}
