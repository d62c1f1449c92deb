/*
 * A user control that shows an image and rich text, and hides itself on any left mouse press on
 * it. Content written inside the element in markup goes straight into the inner text block's
 * inlines.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace Views
{
    /// <summary>
    /// Interaction logic for LicenseError.xaml
    /// </summary>
    [System.Windows.Markup.ContentProperty("TextInlines")]
    public sealed partial class DismissableTextOverlay : System.Windows.Controls.UserControl
    {
        public DismissableTextOverlay()
        {
            this.InitializeComponent();
            // The handler only collapses the control, so once dismissed it stays hidden until
            // something sets Visibility back to Visible.
            this.MouseLeftButtonDown += delegate {

                this.Visibility = Visibility.Collapsed;
            };
        }

        public static readonly DependencyProperty ImageSourceProperty =
            DependencyProperty.Register("ImageSource", typeof(ImageSource), typeof(DismissableTextOverlay));
        public ImageSource ImageSource 
        {
            get { return (ImageSource)GetValue(ImageSourceProperty); }
            set { SetValue(ImageSourceProperty, value); }
        }

        /// <summary>
        /// Content serialization makes designers write the collection's items rather than try to
        /// replace the collection, which has no setter.
        /// </summary>
        [System.ComponentModel.DesignerSerializationVisibility(System.ComponentModel.DesignerSerializationVisibility.Content)]
        public System.Windows.Documents.InlineCollection TextInlines {
            get { return TextTextBlock.Inlines; }
        }
    }
}
