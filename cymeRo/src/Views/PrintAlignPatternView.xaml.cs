/*
 * A user control that only declares bindable dependency properties: a title and body text, two
 * bitmap images, two angles, and a scale plus X and Y translation for a camera view. It runs no
 * logic of its own beyond InitializeComponent, so these values only have an effect through
 * whatever binds to them. Each property is a CLR wrapper that calls GetValue or SetValue on its
 * registered field, so bindings, styles and animations reach the same stored value.
 */
using System.Windows.Controls;

namespace Views
{
    /// <summary>
    /// Interaction logic for PrintAlignPatternView.xaml
    /// </summary>
    public sealed partial class InstructionPanel : UserControl
    {
        public InstructionPanel()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The string and bitmap properties are registered without metadata, so they read as null
        /// until set.
        /// </summary>
        public static System.Windows.DependencyProperty InstructionTitleProperty = System.Windows.DependencyProperty.Register("InstructionTitle", typeof(string), typeof(InstructionPanel));
        public static System.Windows.DependencyProperty InstructionTextProperty = System.Windows.DependencyProperty.Register("InstructionText", typeof(string), typeof(InstructionPanel));
        public static System.Windows.DependencyProperty SideImageProperty = System.Windows.DependencyProperty.Register("SideImage", typeof(System.Windows.Media.Imaging.BitmapSource), typeof(InstructionPanel));
        public static System.Windows.DependencyProperty TopImageProperty = System.Windows.DependencyProperty.Register("TopImage", typeof(System.Windows.Media.Imaging.BitmapSource), typeof(InstructionPanel));

        /// <summary>
        /// Defaults are written as 0.0 and 1.0 rather than 0 and 1 because WPF rejects, at
        /// registration, a default whose boxed type is not the property type. An int 0 would throw
        /// while the type initializes.
        /// </summary>
        public static System.Windows.DependencyProperty DisplayWithPatternXAngleProperty = System.Windows.DependencyProperty.Register("DisplayWithPatternXAngle", typeof(double), typeof(InstructionPanel), new System.Windows.PropertyMetadata(0.0));
        public static System.Windows.DependencyProperty DisplayWithPatternYAngleProperty = System.Windows.DependencyProperty.Register("DisplayWithPatternYAngle", typeof(double), typeof(InstructionPanel), new System.Windows.PropertyMetadata(0.0));
        /// <summary>
        /// Scale defaults to 1.0 and both translations to 0.0, so an unset camera view is drawn at
        /// natural size with no offset.
        /// </summary>
        public static System.Windows.DependencyProperty CameraViewScaleProperty = System.Windows.DependencyProperty.Register("CameraViewScale", typeof(double), typeof(InstructionPanel), new System.Windows.PropertyMetadata(1.0));
        public static System.Windows.DependencyProperty CameraViewTranslateXProperty = System.Windows.DependencyProperty.Register("CameraViewTranslateX", typeof(double), typeof(InstructionPanel), new System.Windows.PropertyMetadata(0.0));
        public static System.Windows.DependencyProperty CameraViewTranslateYProperty = System.Windows.DependencyProperty.Register("CameraViewTranslateY", typeof(double), typeof(InstructionPanel), new System.Windows.PropertyMetadata(0.0));

        public string InstructionTitle
        {
            get { return (string)GetValue(InstructionTitleProperty); }
            set { SetValue(InstructionTitleProperty, value); }
        }

        public string InstructionText
        {
            get { return (string)GetValue(InstructionTextProperty); }
            set { SetValue(InstructionTextProperty, value); }
        }

        public System.Windows.Media.Imaging.BitmapSource SideImage
        {
            get { return (System.Windows.Media.Imaging.BitmapSource)GetValue(SideImageProperty); }
            set { SetValue(SideImageProperty, value); }
        }

        public System.Windows.Media.Imaging.BitmapSource TopImage
        {
            get { return (System.Windows.Media.Imaging.BitmapSource)GetValue(TopImageProperty); }
            set { SetValue(TopImageProperty, value); }
        }

        /// <summary>
        /// The unboxing cast cannot fail on an unset property because the registered default is
        /// already a boxed double.
        /// </summary>
        public double DisplayWithPatternXAngle
        {
            get { return (double)GetValue(DisplayWithPatternXAngleProperty); }
            set { SetValue(DisplayWithPatternXAngleProperty, value); }
        }

        public double DisplayWithPatternYAngle
        {
            get { return (double)GetValue(DisplayWithPatternYAngleProperty); }
            set { SetValue(DisplayWithPatternYAngleProperty, value); }
        }

        public double CameraViewScale
        {
            get { return (double)GetValue(CameraViewScaleProperty); }
            set { SetValue(CameraViewScaleProperty, value); }
        }

        public double CameraViewTranslateX
        {
            get { return (double)GetValue(CameraViewTranslateXProperty); }
            set { SetValue(CameraViewTranslateXProperty, value); }
        }

        public double CameraViewTranslateY
        {
            get { return (double)GetValue(CameraViewTranslateYProperty); }
            set { SetValue(CameraViewTranslateYProperty, value); }
        }
    }
}
