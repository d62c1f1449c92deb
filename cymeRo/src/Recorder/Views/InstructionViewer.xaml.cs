/*
 * Exposes a user control's display inputs as WPF dependency properties so its XAML can bind them:
 * a title and text, side and top bitmaps, two pattern angles, and a camera view scale with X and Y
 * translations. The control holds no logic of its own; each value lives in the dependency property
 * system and is read back through its wrapper.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace Recorder.Views;

/// <summary>
/// Interaction logic for InstructionViewer.xaml
/// </summary>
public sealed partial class InstructionViewer : UserControl
{
    public InstructionViewer()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The string and image properties are registered without metadata, so they start as null until
    /// a binding or caller sets them.
    /// </summary>
    public static DependencyProperty InstructionTitleProperty =
        DependencyProperty.Register(nameof(InstructionTitle), typeof(string), typeof(InstructionViewer));

    public static DependencyProperty InstructionTextProperty =
        DependencyProperty.Register(nameof(InstructionText), typeof(string), typeof(InstructionViewer));

    public static DependencyProperty SideImageProperty =
        DependencyProperty.Register(nameof(SideImage), typeof(BitmapSource), typeof(InstructionViewer));

    public static DependencyProperty TopImageProperty =
        DependencyProperty.Register(nameof(TopImage), typeof(BitmapSource), typeof(InstructionViewer));

    /// <summary>
    /// Each angle defaults to 0 through its PropertyMetadata; the literal must be 0d, because
    /// registering a double property with an int default throws.
    /// </summary>
    public static DependencyProperty DisplayWithPatternXAngleProperty =
        DependencyProperty.Register(nameof(DisplayWithPatternXAngle), typeof(double), typeof(InstructionViewer), new PropertyMetadata(0d));

    public static DependencyProperty DisplayWithPatternYAngleProperty =
        DependencyProperty.Register(nameof(DisplayWithPatternYAngle), typeof(double), typeof(InstructionViewer), new PropertyMetadata(0d));

    /// <summary>
    /// Scale defaults to 1, the multiplicative identity, while both translations below default to
    /// 0.
    /// </summary>
    public static DependencyProperty CameraViewScaleProperty =
        DependencyProperty.Register(nameof(CameraViewScale), typeof(double), typeof(InstructionViewer), new PropertyMetadata(1d));

    public static DependencyProperty CameraViewTranslateXProperty =
        DependencyProperty.Register(nameof(CameraViewTranslateX), typeof(double), typeof(InstructionViewer), new PropertyMetadata(0d));

    public static DependencyProperty CameraViewTranslateYProperty =
        DependencyProperty.Register(nameof(CameraViewTranslateY), typeof(double), typeof(InstructionViewer), new PropertyMetadata(0d));

    /// <summary>
    /// The wrappers only call GetValue and SetValue. XAML and bindings reach the value through the
    /// registered property without calling these accessors, so any extra logic here would be
    /// skipped.
    /// </summary>
    public string InstructionTitle
    {
        get => (string)GetValue(InstructionTitleProperty);
        set => SetValue(InstructionTitleProperty, value);
    }

    public string InstructionText
    {
        get => (string)GetValue(InstructionTextProperty);
        set => SetValue(InstructionTextProperty, value);
    }

    public BitmapSource SideImage
    {
        get => (BitmapSource)GetValue(SideImageProperty);
        set => SetValue(SideImageProperty, value);
    }

    public BitmapSource TopImage
    {
        get => (BitmapSource)GetValue(TopImageProperty);
        set => SetValue(TopImageProperty, value);
    }

    public double DisplayWithPatternXAngle
    {
        get => (double)GetValue(DisplayWithPatternXAngleProperty);
        set => SetValue(DisplayWithPatternXAngleProperty, value);
    }

    public double DisplayWithPatternYAngle
    {
        get => (double)GetValue(DisplayWithPatternYAngleProperty);
        set => SetValue(DisplayWithPatternYAngleProperty, value);
    }

    public double CameraViewScale
    {
        get => (double)GetValue(CameraViewScaleProperty);
        set => SetValue(CameraViewScaleProperty, value);
    }

    public double CameraViewTranslateX
    {
        get => (double)GetValue(CameraViewTranslateXProperty);
        set => SetValue(CameraViewTranslateXProperty, value);
    }

    public double CameraViewTranslateY
    {
        get => (double)GetValue(CameraViewTranslateYProperty);
        set => SetValue(CameraViewTranslateYProperty, value);
    }
}
