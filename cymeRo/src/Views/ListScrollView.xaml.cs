/*
 * Code-behind for a list view that scrolls the selected item into view each time the selection
 * changes to a non-null item.
 */
using System.Windows.Controls;

namespace Views {
  /// <summary>
  /// Interaction logic for ListScrollView.xaml
  /// </summary>
  public sealed partial class ListScrollView : UserControl {
    public ListScrollView() {
      this.InitializeComponent();
    }

    private void OnListSelectionChanged(object sender, SelectionChangedEventArgs e) {
      if (this.itemsList.SelectedItem != null)
        this.itemsList.ScrollIntoView(this.itemsList.SelectedItem);
    }
  }
}
