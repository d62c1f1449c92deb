/*
 * Scrolls itemsList so its selected item stays in view whenever the selection changes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace App.Views
{
    public sealed partial class ScrollingListView : UserControl
    {
        public ScrollingListView()
        {
            InitializeComponent();
        }

        private void OnItemsListSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A cleared selection leaves nothing to scroll to.
            if (itemsList.SelectedItem == null)
                return;
            itemsList.ScrollIntoView(itemsList.SelectedItem);
        }
    }
}
