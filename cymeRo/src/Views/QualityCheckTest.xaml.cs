/*
 * User control that loads its XAML content and exposes a bindable MarkedFrames array of
 * TimelineItem values.
 */
using System.Windows;
using System.Windows.Controls;

namespace Views {
    public sealed partial class QualityCheckTest : UserControl {
        public QualityCheckTest() { InitializeComponent(); }

        /// <summary>
        /// No metadata is supplied, so MarkedFrames is null until something sets or binds it.
        /// </summary>
        public static readonly DependencyProperty MarkedFramesProperty = DependencyProperty.Register(EncryptedResourceLoader.GetString(382306389), typeof(TimelineItem[]), typeof(QualityCheckTest));

        public TimelineItem[] MarkedFrames { get => (TimelineItem[])GetValue(MarkedFramesProperty); set => SetValue(MarkedFramesProperty, value); }
    }
}
