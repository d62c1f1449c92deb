/*
 * A user control whose code only keeps the selected joint in the list box scrolled into view.
 */
using System.Windows;
using System.Windows.Controls;
using zalleLixMath;
using cymeRo.Player.ViewModel;
using zalleLixSkeletonModels;

namespace Views
{
    public sealed partial class SkeletonModelEditView : UserControl
    {
        public SkeletonModelEditView()
        {
            InitializeComponent();
        }

        private void jointsListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Clearing the selection raises this event with a null item, which is skipped because
            // there is nothing to scroll to.
            if (jointsListBox.SelectedItem != null)
                jointsListBox.ScrollIntoView(jointsListBox.SelectedItem);
        }
    }
}
