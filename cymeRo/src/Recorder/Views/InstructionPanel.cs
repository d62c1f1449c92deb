/*
 * User control exposing the content of one instruction step as dependency properties: a title and
 * text, a side and a top bitmap, the DisplayWithPattern X and Y angles, and a scale and X/Y
 * translation for a camera view. The markup consumes these values; the class has no logic beyond
 * registering the properties and wrapping them in CLR accessors, so each value lives in the
 * dependency property system rather than in fields.
 */
namespace Recorder.Views {
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Ink;
using System.Windows.Markup;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Media.TextFormatting;


/// <summary>
/// InstructionPanel
/// </summary>
public sealed partial class InstructionPanel : System.Windows.Controls.UserControl {
    
    /// <summary>
    /// Each name is taken from ResourceLookup.but; with no metadata given, the title defaults to
    /// null.
    /// </summary>
    public static System.Windows.DependencyProperty InstructionTitleProperty = System.Windows.DependencyProperty.Register(ResourceLookup.but(589171700), typeof(string), typeof(InstructionPanel));
    
    /// <summary>
    /// No metadata, so the text defaults to null.
    /// </summary>
    public static System.Windows.DependencyProperty InstructionTextProperty = System.Windows.DependencyProperty.Register(ResourceLookup.but(589171613), typeof(string), typeof(InstructionPanel));
    
    /// <summary>
    /// Both bitmap properties are registered without metadata and default to null.
    /// </summary>
    public static System.Windows.DependencyProperty SideImageProperty = System.Windows.DependencyProperty.Register(ResourceLookup.but(589171623), typeof(System.Windows.Media.Imaging.BitmapSource), typeof(InstructionPanel));
    
    public static System.Windows.DependencyProperty TopImageProperty = System.Windows.DependencyProperty.Register(ResourceLookup.but(589171639), typeof(System.Windows.Media.Imaging.BitmapSource), typeof(InstructionPanel));
    
    /// <summary>
    /// Both angles default to 0.
    /// </summary>
    public static System.Windows.DependencyProperty DisplayWithPatternXAngleProperty = System.Windows.DependencyProperty.Register(ResourceLookup.but(589170752), typeof(double), typeof(InstructionPanel), new PropertyMetadata(((double)(0))));
    
    public static System.Windows.DependencyProperty DisplayWithPatternYAngleProperty = System.Windows.DependencyProperty.Register(ResourceLookup.but(589170785), typeof(double), typeof(InstructionPanel), new PropertyMetadata(((double)(0))));
    
    /// <summary>
    /// Defaults to 1, the neutral factor for a scale, while both translations default to 0.
    /// </summary>
    public static System.Windows.DependencyProperty CameraViewScaleProperty = System.Windows.DependencyProperty.Register(ResourceLookup.but(589170690), typeof(double), typeof(InstructionPanel), new PropertyMetadata(((double)(1))));
    
    public static System.Windows.DependencyProperty CameraViewTranslateXProperty = System.Windows.DependencyProperty.Register(ResourceLookup.but(589170708), typeof(double), typeof(InstructionPanel), new PropertyMetadata(((double)(0))));
    
    public static System.Windows.DependencyProperty CameraViewTranslateYProperty = System.Windows.DependencyProperty.Register(ResourceLookup.but(589170737), typeof(double), typeof(InstructionPanel), new PropertyMetadata(((double)(0))));
    
    public InstructionPanel() {
        // Loads the markup; elements declared there exist only after this returns.
        this.InitializeComponent();
    }
    
    /// <summary>
    /// Bindings, styles and animations set the value through the dependency property itself and
    /// skip these wrappers, so logic added to a setter would not run for them.
    /// </summary>
    public string InstructionTitle {
        get {
            return ((string)(GetValue(InstructionTitleProperty)));
        }
        set {
            SetValue(InstructionTitleProperty, value);
        }
    }
    
    public string InstructionText {
        get {
            return ((string)(GetValue(InstructionTextProperty)));
        }
        set {
            SetValue(InstructionTextProperty, value);
        }
    }
    
    public System.Windows.Media.Imaging.BitmapSource SideImage {
        get {
            return ((System.Windows.Media.Imaging.BitmapSource)(GetValue(SideImageProperty)));
        }
        set {
            SetValue(SideImageProperty, value);
        }
    }
    
    public System.Windows.Media.Imaging.BitmapSource TopImage {
        get {
            return ((System.Windows.Media.Imaging.BitmapSource)(GetValue(TopImageProperty)));
        }
        set {
            SetValue(TopImageProperty, value);
        }
    }
    
    /// <summary>
    /// Plain accessor over DisplayWithPatternXAngleProperty; no range is enforced, so any double is
    /// stored as given.
    /// </summary>
    public double DisplayWithPatternXAngle {
        get {
            return ((double)(GetValue(DisplayWithPatternXAngleProperty)));
        }
        set {
            SetValue(DisplayWithPatternXAngleProperty, value);
        }
    }
    
    public double DisplayWithPatternYAngle {
        get {
            return ((double)(GetValue(DisplayWithPatternYAngleProperty)));
        }
        set {
            SetValue(DisplayWithPatternYAngleProperty, value);
        }
    }
    
    /// <summary>
    /// No range check: 0 or negative scales are stored as given.
    /// </summary>
    public double CameraViewScale {
        get {
            return ((double)(GetValue(CameraViewScaleProperty)));
        }
        set {
            SetValue(CameraViewScaleProperty, value);
        }
    }
    
    public double CameraViewTranslateX {
        get {
            return ((double)(GetValue(CameraViewTranslateXProperty)));
        }
        set {
            SetValue(CameraViewTranslateXProperty, value);
        }
    }
    
    public double CameraViewTranslateY {
        get {
            return ((double)(GetValue(CameraViewTranslateYProperty)));
        }
        set {
            SetValue(CameraViewTranslateYProperty, value);
        }
    }
}
}
