using System.Windows.Controls;

namespace Views
{
    /// <summary>
    /// Interaction logic for ModuleSelectionPopUpView.xaml.
    /// </summary>
    public sealed partial class ModuleSelectionPopUpView : UserControl
    {
        /// <summary>
        /// Only loads its XAML; the popup has no code-behind logic.
        /// </summary>
        public ModuleSelectionPopUpView()
        {
            InitializeComponent();
        }
    }
}
