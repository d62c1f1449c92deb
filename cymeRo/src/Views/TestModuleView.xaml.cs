using System.Windows.Controls;

namespace Views
{
    /// <summary>
    /// Interaction logic for TestModuleView.xaml.
    /// </summary>
    public sealed partial class TestModuleView : UserControl
    {
        /// <summary>
        /// Only loads the XAML; the test module view has no code-behind logic.
        /// </summary>
        public TestModuleView()
        {
            InitializeComponent();
        }
    }
}
