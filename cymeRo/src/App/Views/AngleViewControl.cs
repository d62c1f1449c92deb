/*
 * Exposes two double dependency properties, XAngle and YAngle, for binding from XAML. Both are
 * registered with a default of 0 and have no change callbacks. The constructor only loads the
 * markup.
 */
namespace App.Views { using System;using System.Windows;using System.Windows.Controls;using System.Windows.Media;using System.Windows.Media.Animation;using System.Windows.Shapes; 
    /// <summary>
    /// AngleViewControl.xaml에 대한 상호 작용 논리
    /// </summary>
    public sealed partial class AngleViewControl : UserControl {public AngleViewControl() {InitializeComponent();}public static readonly DependencyProperty XAngleProperty= DependencyProperty.Register(ResourceStrings.beu(-1791380781), typeof(double), typeof(AngleViewControl), new PropertyMetadata(0d));public static readonly DependencyProperty YAngleProperty= DependencyProperty.Register(ResourceStrings.beu(-1791380796), typeof(double), typeof(AngleViewControl), new PropertyMetadata(0d));

        /// <summary>
        /// X 회전
        /// </summary>
        public double XAngle
        {
            // The cast unboxes the stored double; a property that was never set reads as the
            // registered 0.
            get { return (double)GetValue(XAngleProperty); }
            // Bindings and styles write through the dependency system without calling this setter,
            // so logic added here would run only for assignments in code.
            set { SetValue(XAngleProperty, value); }
        }
        /// <summary>
        /// Y 회전
        /// </summary>
        public double YAngle
        {
            get { return (double)GetValue(YAngleProperty); }
            set { SetValue(YAngleProperty, value); }
        }
    }
}
