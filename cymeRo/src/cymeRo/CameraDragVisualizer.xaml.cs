using System.Windows;

namespace cymeRo
{
    /// <summary>
    /// Interaction logic for CameraDragVisualizer.xaml
    /// </summary>
    public partial class CameraDragVisualizer : Window
    {
        /// <summary>
        /// Floating window that follows the mouse during a camera drag.
        /// </summary>
        public CameraDragVisualizer()
        {
            InitializeComponent();
        }

    }
}
