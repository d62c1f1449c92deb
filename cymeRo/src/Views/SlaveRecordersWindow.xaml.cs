/*
 * Code-behind of a window bound by ViewModelBinding to SlaveRecordersViewModel; it only loads its
 * XAML.
 */
using System.Windows;
using cymeRo.Recorder.ViewModel;

namespace Views
{
    /// <summary>
    /// Interaction logic for SlaveRecordersWindow.xaml.
    /// </summary>
    [ViewModelBinding(typeof(SlaveRecordersViewModel))]
    public sealed partial class SlaveRecordersWindow : Window
    {
        public SlaveRecordersWindow()
        {
            InitializeComponent();
        }
    }
}
