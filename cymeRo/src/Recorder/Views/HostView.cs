/*
 * Defines a user control whose constructor loads its markup once through
 * Application.LoadComponent. During that load, WPF calls Connect for each connected element, and
 * the element with id 1, which is itself a HostView, is kept in Child.
 */
namespace Recorder.Views {
    using System;
    using System.CodeDom.Compiler;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Windows;
    using System.Windows.Controls;

    public sealed class HostView : UserControl, System.Windows.Markup.IComponentConnector {
        /// <summary>
        /// Assigned only by Connect for connection id 1.
        /// </summary>
        internal HostView Child;
        private bool contentLoaded;

        public HostView() {
            this.InitializeComponent();
        }

        [DebuggerNonUserCode, GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent() {
            if (this.contentLoaded) {
                return;
            }
            this.contentLoaded = true;
            Uri resourceLocator = new Uri(dk.cjv(-1275993921), UriKind.Relative);
            Application.LoadComponent(this, resourceLocator);
        }

        [DebuggerNonUserCode, GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        internal Delegate CreateHandlerDelegate(Type delegateType, string handler) {
            // Binds the named instance method of this view to the requested delegate type, and
            // throws if no matching method exists.
            return Delegate.CreateDelegate(delegateType, this, handler);
        }

        [EditorBrowsable(EditorBrowsableState.Never), GeneratedCode("PresentationBuildTasks", "4.0.0.0"), DebuggerNonUserCode]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
            if (connectionId == 1) {
                this.Child = (HostView) target;
            } else {
                // Any id other than 1 wires no element and only marks the content as loaded.
                this.contentLoaded = true;
            }
        }
    }
}
