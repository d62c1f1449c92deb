using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace PatternViewer {
    [System.Windows.Markup.ContentProperty("TextInlines")]
    public sealed class TextPopup : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector {
        private bool _contentLoaded;

        public TextPopup() {
            InitializeComponent();
            MouseLeftButtonDown += (o, e) => {
                Visibility = Visibility.Collapsed;
            };
        }

        public static readonly DependencyProperty ImageSourceProperty = DependencyProperty.Register("ImageSource", typeof(ImageSource), typeof(TextPopup));

        public ImageSource ImageSource {
            get { return (ImageSource)GetValue(ImageSourceProperty); }
            set { SetValue(ImageSourceProperty, value); }
        }

        [System.ComponentModel.DesignerSerializationVisibility(System.ComponentModel.DesignerSerializationVisibility.Content)]
        public InlineCollection TextInlines {
            get { return InnerText.Inlines; }
        }

        private TextBlock InnerText;

        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent() {
            if (_contentLoaded) {
                return;
            }
            _contentLoaded = true;
            System.Uri resourceLocater = new System.Uri("/DeterminateCalibration/dje_zZJ9ABFFQKUD3UL4GXZ53SW6W85RA_ejd.xaml", System.UriKind.Relative);
            System.Windows.Application.LoadComponent(this, resourceLocater);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
            if (connectionId == 1) {
                InnerText = (TextBlock)target;
            } else {
                _contentLoaded = true;
            }
        }
    }
}
