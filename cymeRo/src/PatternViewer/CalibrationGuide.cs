using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media.Imaging;

namespace PatternViewer {
    public sealed class CalibrationGuide : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector {
        private bool _contentLoaded;

        public CalibrationGuide() {
            InitializeComponent();
        }

        public static DependencyProperty InstructionTitleProperty = DependencyProperty.Register("InstructionTitle", typeof(string), typeof(CalibrationGuide));
        public static DependencyProperty InstructionTextProperty = DependencyProperty.Register("InstructionText", typeof(string), typeof(CalibrationGuide));
        public static DependencyProperty SideImageProperty = DependencyProperty.Register("SideImage", typeof(BitmapSource), typeof(CalibrationGuide));
        public static DependencyProperty TopImageProperty = DependencyProperty.Register("TopImage", typeof(BitmapSource), typeof(CalibrationGuide));
        public static DependencyProperty DisplayWithPatternXAngleProperty = DependencyProperty.Register("DisplayWithPatternXAngle", typeof(double), typeof(CalibrationGuide), new PropertyMetadata(0d));
        public static DependencyProperty DisplayWithPatternYAngleProperty = DependencyProperty.Register("DisplayWithPatternYAngle", typeof(double), typeof(CalibrationGuide), new PropertyMetadata(0d));
        public static DependencyProperty CameraViewScaleProperty = DependencyProperty.Register("CameraViewScale", typeof(double), typeof(CalibrationGuide), new PropertyMetadata(1d));
        public static DependencyProperty CameraViewTranslateXProperty = DependencyProperty.Register("CameraViewTranslateX", typeof(double), typeof(CalibrationGuide), new PropertyMetadata(0d));
        public static DependencyProperty CameraViewTranslateYProperty = DependencyProperty.Register("CameraViewTranslateY", typeof(double), typeof(CalibrationGuide), new PropertyMetadata(0d));

        public string InstructionTitle {
            get { return (string)GetValue(InstructionTitleProperty); }
            set { SetValue(InstructionTitleProperty, value); }
        }
        public string InstructionText {
            get { return (string)GetValue(InstructionTextProperty); }
            set { SetValue(InstructionTextProperty, value); }
        }
        public BitmapSource SideImage {
            get { return (BitmapSource)GetValue(SideImageProperty); }
            set { SetValue(SideImageProperty, value); }
        }
        public BitmapSource TopImage {
            get { return (BitmapSource)GetValue(TopImageProperty); }
            set { SetValue(TopImageProperty, value); }
        }
        public double DisplayWithPatternXAngle {
            get { return (double)GetValue(DisplayWithPatternXAngleProperty); }
            set { SetValue(DisplayWithPatternXAngleProperty, value); }
        }
        public double DisplayWithPatternYAngle {
            get { return (double)GetValue(DisplayWithPatternYAngleProperty); }
            set { SetValue(DisplayWithPatternYAngleProperty, value); }
        }
        public double CameraViewScale {
            get { return (double)GetValue(CameraViewScaleProperty); }
            set { SetValue(CameraViewScaleProperty, value); }
        }
        public double CameraViewTranslateX {
            get { return (double)GetValue(CameraViewTranslateXProperty); }
            set { SetValue(CameraViewTranslateXProperty, value); }
        }
        public double CameraViewTranslateY {
            get { return (double)GetValue(CameraViewTranslateYProperty); }
            set { SetValue(CameraViewTranslateYProperty, value); }
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent() {
            if (_contentLoaded) {
                return;
            }
            _contentLoaded = true;
            System.Uri resourceLocater = new System.Uri("/DeterminateCalibration/dje_zZ3S5WMXT4R9GGRF32T2C35UD2FUPBJK5DAP9HM885HARX6XHDW9ZQ_ejd.xaml", System.UriKind.Relative);
            System.Windows.Application.LoadComponent(this, resourceLocater);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        internal Delegate CreateHandlerDelegate(Type delegateType, string handler) {
            return Delegate.CreateDelegate(delegateType, this, handler);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
            _contentLoaded = true;
        }
    }
}
