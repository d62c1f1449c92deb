/*
 * Cycles the selected tab of Tabs with a RotationTimer built from the tab count and a ten-second
 * interval. The view calls eak when it loads or becomes visible, and eal when it unloads or is
 * hidden. A user's selection calls eal, passes the new index to eah, and calls eak again only
 * after a full interval has passed with no further selection.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace App.Views
{
    using zensaNix;

    public sealed partial class RotatingTabsView : UserControl
    {
        private readonly RotationTimer rotationTimer;
        private DateTime resumeTime;

        public RotatingTabsView()
        {
            this.InitializeComponent();
            rotationTimer = new RotationTimer(Tabs.Items.Count, TimeSpan.FromSeconds(10.0));
            rotationTimer.eai(new EventHandler(OnRotationTimerTick));
            Loaded += new RoutedEventHandler(OnLoaded);
            Unloaded += new RoutedEventHandler(OnUnloaded);
            IsVisibleChanged += new DependencyPropertyChangedEventHandler(OnIsVisibleChanged);
        }

        private void OnRotationTimerTick(object sender, EventArgs e)
        {
            // Detaching around the assignment keeps the timer's own index change out of
            // OnTabSelectionChanged, which would otherwise handle it as a user's pick.
            Tabs.SelectionChanged -= new SelectionChangedEventHandler(OnTabSelectionChanged);
            Tabs.SelectedIndex = rotationTimer.eag();
            Tabs.SelectionChanged += new SelectionChangedEventHandler(OnTabSelectionChanged);
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            rotationTimer.eak();
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            rotationTimer.eal();
        }

        private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (!this.IsVisible)
                rotationTimer.eal();
            else
                rotationTimer.eak();
        }

        private async void OnTabSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            rotationTimer.eal();
            rotationTimer.eah(Tabs.SelectedIndex);
            // Each selection pushes resumeTime forward. With selections at 0 s and 4 s, the first
            // delay ends at 10 s, finds 10 < 14 and returns, so only the second delay calls eak,
            // at 14 s.
            resumeTime = DateTime.UtcNow.Add(rotationTimer.Interval);
            await Task.Delay(rotationTimer.Interval);
            if (DateTime.UtcNow < resumeTime)
                return;
            rotationTimer.eak();
        }
    }
}
