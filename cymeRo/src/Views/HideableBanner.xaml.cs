/*
 * User control showing an image and inline text; XAML child content goes into the inlines of its
 * Text element, and a left click collapses the control.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;

namespace Views {
    [ContentProperty("TextInlines")]
    public sealed partial class HideableBanner : UserControl {
        /// <summary>
        /// The property name comes from EncryptedResourceLoader at type initialisation; no default
        /// is given, so the source starts null.
        /// </summary>
        public static readonly DependencyProperty ImageSourceProperty = DependencyProperty.Register(EncryptedResourceLoader.GetString(382272299), typeof(ImageSource), typeof(HideableBanner));
        /// <summary>
        /// Provides the associated Image source.
        /// </summary>
        public ImageSource ImageSource { get => (ImageSource)(GetValue(ImageSourceProperty)); set => SetValue(ImageSourceProperty, value); }

        /// <summary>
        /// Provide access to the text content paragraphs inlines.
        /// </summary>
        [System.ComponentModel.DesignerSerializationVisibility(System.ComponentModel.DesignerSerializationVisibility.Content)]
        public InlineCollection TextInlines => this.Text.Inlines;

        public HideableBanner() {
            InitializeComponent();
            // Collapsed hides the control and also frees its layout space.
            MouseLeftButtonDown += (sender, e) => Visibility = Visibility.Collapsed;
        }
    }
}
