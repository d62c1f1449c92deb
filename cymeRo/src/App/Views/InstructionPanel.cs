/*
 * Holds the content for an instruction screen as bindable dependency properties: a title and body
 * text, side and top bitmaps, two angles for a pattern display, and a camera view scale with X and
 * Y offsets. The class has no logic of its own; values flow in through bindings or setters and are
 * read by the markup. The string and image properties are registered without metadata, so they
 * start as null. Scale starts at 1, and the angles and offsets start at 0.
 */
namespace App.Views { using System;using System.Windows;using System.Windows.Controls;using System.Windows.Media;using System.Windows.Media.Imaging;using System.Windows.Media.Animation; 
	/// <summary>
	/// InstructionPanel.xaml에 대한 상호 작용 논리
	/// </summary>
	public sealed partial class InstructionPanel : UserControl {public InstructionPanel() {InitializeComponent();}public static System.Windows.DependencyProperty InstructionTitleProperty =System.Windows.DependencyProperty.Register(ResourceStrings.beu(-1791380698),typeof(string),typeof(InstructionPanel));public static System.Windows.DependencyProperty InstructionTextProperty =System.Windows.DependencyProperty.Register(ResourceStrings.beu(-1791380719),typeof(string),typeof(InstructionPanel));public static System.Windows.DependencyProperty SideImageProperty =System.Windows.DependencyProperty.Register(ResourceStrings.beu(-1791380485),typeof(BitmapSource), typeof(InstructionPanel));public static System.Windows.DependencyProperty TopImageProperty =System.Windows.DependencyProperty.Register(ResourceStrings.beu(-1791380501),typeof(BitmapSource), typeof(InstructionPanel));public static System.Windows.DependencyProperty DisplayWithPatternXAngleProperty =System.Windows.DependencyProperty.Register(ResourceStrings.beu(-1791380518),typeof(double), typeof(InstructionPanel),new System.Windows.PropertyMetadata(0d));public static System.Windows.DependencyProperty DisplayWithPatternYAngleProperty =System.Windows.DependencyProperty.Register(ResourceStrings.beu(-1791380547),typeof(double), typeof(InstructionPanel),new System.Windows.PropertyMetadata(0d));public static System.Windows.DependencyProperty CameraViewScaleProperty =System.Windows.DependencyProperty.Register(ResourceStrings.beu(-1791380580),typeof(double), typeof(InstructionPanel),new System.Windows.PropertyMetadata(1d));public static System.Windows.DependencyProperty CameraViewTranslateXProperty =System.Windows.DependencyProperty.Register(ResourceStrings.beu(-1791380602),typeof(double), typeof(InstructionPanel),new System.Windows.PropertyMetadata(0d));public static System.Windows.DependencyProperty CameraViewTranslateYProperty =System.Windows.DependencyProperty.Register(ResourceStrings.beu(-1791380371),typeof(double), typeof(InstructionPanel),new System.Windows.PropertyMetadata(0d));

        /// <summary>
        /// With no metadata at registration, an unset title reads as null rather than an empty
        /// string.
        /// </summary>
        public string InstructionTitle
        {
            get { return (string)GetValue(InstructionTitleProperty); }
            set { SetValue(InstructionTitleProperty, value); }
        }
        /// <summary>
        /// The property is registered as string, so SetValue throws ArgumentException for a value
        /// of any other type.
        /// </summary>
        public string InstructionText
        {
            get { return (string)GetValue(InstructionTextProperty); }
            set { SetValue(InstructionTextProperty, value); }
        }

        /// <summary>
        /// Accepts any BitmapSource subclass, such as a BitmapImage or a decoded frame.
        /// </summary>
        public BitmapSource SideImage
		{
			get { return (BitmapSource)GetValue(SideImageProperty); }
			set { SetValue(SideImageProperty, value); }
		}
		/// <summary>
		/// Registered separately from SideImage. Nothing here ties the two together, so either can
		/// be set alone.
		/// </summary>
		public BitmapSource TopImage
		{
			get { return (BitmapSource)GetValue(TopImageProperty); }
			set { SetValue(TopImageProperty, value); }
        }

        /// <summary>
        /// The 0d literal matters: a default whose type differs from the registered double makes
        /// Register throw when the type is initialised.
        /// </summary>
        public double DisplayWithPatternXAngle
        {
            get { return (double)GetValue(DisplayWithPatternXAngleProperty); }
            set { SetValue(DisplayWithPatternXAngleProperty, value); }
        }
        /// <summary>
        /// There is no coerce callback, so any double, including NaN or values beyond a full turn,
        /// is stored as given.
        /// </summary>
        public double DisplayWithPatternYAngle
        {
            get { return (double)GetValue(DisplayWithPatternYAngleProperty); }
            set { SetValue(DisplayWithPatternYAngleProperty, value); }
        }
        /// <summary>
        /// Defaults to 1, the identity factor, unlike the other double properties here, which
        /// default to 0.
        /// </summary>
        public double CameraViewScale
        {
            get { return (double)GetValue(CameraViewScaleProperty); }
            set { SetValue(CameraViewScaleProperty, value); }
        }
        /// <summary>
        /// With scale 1 and both offsets 0, an unset panel describes an identity
        /// scale-and-translate.
        /// </summary>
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
