/*
 * Rotates a tab control's selection on a ten-second TabRotator interval. OnRotate is registered
 * through grf and selects the index returned by grd. Loading or becoming visible calls grh, and
 * unloading or hiding calls gri. A user tab change calls gri, passes the new index to gre and
 * calls grh again after one quiet interval.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Views {
    public sealed partial class AutoRotatingTabs : UserControl {
        public AutoRotatingTabs() {
            InitializeComponent();
            _order = new TabRotator(tabControl.Items.Count, TimeSpan.FromSeconds(10));
            _order.grf(OnRotate);
            Loaded += (sender, e) => _order.grh();
            Unloaded += OnUnloaded;
            IsVisibleChanged += OnVisibilityChanged;
        }

        void OnRotate(object sender, EventArgs e) {
            // The handler is detached so a programmatic rotation is not taken as a user selection,
            // which would restart the wait.
            tabControl.SelectionChanged -= OnTabSelectionChanged;
            tabControl.SelectedIndex     = _order.grd();
            tabControl.SelectionChanged += OnTabSelectionChanged;
        }

        void OnUnloaded(object sender, RoutedEventArgs e) => _order.gri();

        void OnVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e) {
            if (IsVisible) _order.grh(); else _order.gri();
        }

        async void OnTabSelectionChanged(object sender, SelectionChangedEventArgs e) {
            _order.gri();
            _order.gre(tabControl.SelectedIndex);
            // Each selection moves the deadline forward. With selections at 0 s and 4 s, the first
            // wait ends at 10 s before the 14 s deadline and does nothing, and the second calls
            // grh at 14 s.
            _nextScroll = DateTime.UtcNow.Add(_order.Interval);
            await System.Threading.Tasks.Task.Delay(_order.Interval);
            if (DateTime.UtcNow >= _nextScroll) _order.grh();
        }

        readonly TabRotator _order;
        DateTime            _nextScroll;
    }
}
