/*
 * Defines a user control holding a Fluent spinner for a scale value. When the spinner loses focus,
 * the value is written into the camera parameters of the nearest enclosing MainCameraView's view
 * model.
 */
namespace Recorder.Views {
    using zensaNix;
    using System;
    using System.CodeDom.Compiler;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Windows;
    using System.Windows.Controls;

    public sealed class ScaleEditorView : UserControl, System.Windows.Markup.IComponentConnector {
        private Fluent.Spinner scaleSpinner;
        private bool contentLoaded;

        public ScaleEditorView() {
            this.InitializeComponent();
        }

        [DebuggerNonUserCode, GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent() {
            if (this.contentLoaded) {
                return;
            }
            this.contentLoaded = true;
            Uri resourceLocator = new Uri(dk.cjv(-1276029031), UriKind.Relative);
            Application.LoadComponent(this, resourceLocator);
        }

        [EditorBrowsable(EditorBrowsableState.Never), GeneratedCode("PresentationBuildTasks", "4.0.0.0"), DebuggerNonUserCode]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
            if (connectionId == 1) {
                this.scaleSpinner = (Fluent.Spinner) target;
                // The value is pushed only on focus loss, not on each spinner change.
                this.scaleSpinner.LostFocus += delegate (object sender, RoutedEventArgs e) {
                    // If no MainCameraView ancestor exists, or its DataContext is not a
                    // CameraViewModel, the lost focus changes nothing.
                    CameraViewModel viewModel = ControlHelper.FindVisualAncestor<MainCameraView>(this)?.DataContext as CameraViewModel;
                    if (viewModel != null) {
                        // The write is queued on the dispatcher, so the spinner's value is read
                        // when the queued action runs rather than at the moment focus was lost.
                        this.Dispatcher.BeginInvoke(new Action(delegate {
                            viewModel.CameraParameters.Scale = this.scaleSpinner.Value;
                        }), new object[0]);
                    }
                };
            } else {
                this.contentLoaded = true;
            }
        }
    }
}
