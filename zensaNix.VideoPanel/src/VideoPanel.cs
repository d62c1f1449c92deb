// Written from the callers in cymeRo (views, ScreenSelector): no file of the first commit declares it.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace zensaNix.VideoPanel
{
    /// <summary>
    /// Shows its screens in rows of ScreensInRow cells; the screen at FullScreenIndex is also shown
    /// in a maximized window of its own.
    /// </summary>
    public class VideoPanel : Panel
    {
        public static readonly DependencyProperty ScreensProperty = DependencyProperty.Register(
            "Screens", typeof(ICollection<VideoPanelScreen>), typeof(VideoPanel),
            new FrameworkPropertyMetadata(new VideoPanelScreen[0], (d, e) => ((VideoPanel)d).OnScreensChanged()));

        public static readonly DependencyProperty ScreensInRowProperty = DependencyProperty.Register(
            "ScreensInRow", typeof(int), typeof(VideoPanel),
            new FrameworkPropertyMetadata(int.MaxValue, FrameworkPropertyMetadataOptions.AffectsMeasure));

        public static readonly DependencyProperty FullScreenIndexProperty = DependencyProperty.Register(
            "FullScreenIndex", typeof(int), typeof(VideoPanel),
            new FrameworkPropertyMetadata(-1, (d, e) => ((VideoPanel)d).UpdateFullScreenWindow()));

        VideoPanelScreen[] shownScreens = new VideoPanelScreen[0];
        Window fullScreenWindow;

        public VideoPanel()
        {
            // A background makes the gaps between pictures take the mouse too.
            Background = Brushes.Black;
        }

        public ICollection<VideoPanelScreen> Screens
        {
            get { return (ICollection<VideoPanelScreen>)GetValue(ScreensProperty); }
            set { SetValue(ScreensProperty, value); }
        }

        public int ScreensInRow
        {
            get { return (int)GetValue(ScreensInRowProperty); }
            set { SetValue(ScreensInRowProperty, value); }
        }

        public int FullScreenIndex
        {
            get { return (int)GetValue(FullScreenIndexProperty); }
            set { SetValue(FullScreenIndexProperty, value); }
        }

        /// <summary>
        /// Raised when the full-screen window loses activation.
        /// </summary>
        public event EventHandler FullScreenWindowDeactivated;

        /// <summary>
        /// The screen under a point given relative to the panel, or null.
        /// </summary>
        public VideoPanelScreen ScreenHitTest(Point position)
        {
            int index = VideoPanelLayout.GetScreenIndex(position, shownScreens.Length, ScreensInRow, RenderSize);
            return index < 0 ? null : shownScreens[index];
        }

        /// <summary>
        /// The element that shows a screen in the panel, or null for a screen the panel doesn't show.
        /// </summary>
        public UIElement GetScreenContentElement(VideoPanelScreen screen)
        {
            int index = Array.IndexOf(shownScreens, screen);
            return index < 0 ? null : Children[index];
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            var size = new Size(
                double.IsInfinity(availableSize.Width) ? 0 : availableSize.Width,
                double.IsInfinity(availableSize.Height) ? 0 : availableSize.Height);
            for (int i = 0; i < Children.Count; i++)
                Children[i].Measure(VideoPanelLayout.GetScreenBounds(i, Children.Count, ScreensInRow, size).Size);
            return size;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            for (int i = 0; i < Children.Count; i++)
                Children[i].Arrange(VideoPanelLayout.GetScreenBounds(i, Children.Count, ScreensInRow, finalSize));
            return finalSize;
        }

        void OnScreensChanged()
        {
            foreach (var screen in shownScreens)
                screen.PropertyChanged -= OnScreenPropertyChanged;
            Children.Clear();

            shownScreens = Screens == null ? new VideoPanelScreen[0] : Screens.ToArray();
            foreach (var screen in shownScreens)
            {
                screen.PropertyChanged += OnScreenPropertyChanged;
                Children.Add(new Border { Child = CreateScreenContent(screen), ClipToBounds = true });
            }
            UpdateFullScreenWindow();
        }

        void OnScreenPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Screens may change on other threads; their elements live on the panel's.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                int index = Array.IndexOf(shownScreens, sender);
                if (index < 0)
                    return;
                ((Border)Children[index]).Child = CreateScreenContent(shownScreens[index]);
                if (fullScreenWindow != null && index == FullScreenIndex)
                    fullScreenWindow.Content = CreateScreenContent(shownScreens[index]);
            }));
        }

        void UpdateFullScreenWindow()
        {
            if (fullScreenWindow != null)
            {
                var window = fullScreenWindow;
                fullScreenWindow = null;
                window.Deactivated -= OnFullScreenWindowDeactivated;
                window.Close();
            }

            int index = FullScreenIndex;
            if (index >= 0 && index < shownScreens.Length)
            {
                fullScreenWindow = new Window
                {
                    WindowStyle = WindowStyle.None,
                    WindowState = WindowState.Maximized,
                    ResizeMode = ResizeMode.NoResize,
                    ShowInTaskbar = false,
                    Background = Brushes.Black,
                    Owner = Window.GetWindow(this),
                    Content = CreateScreenContent(shownScreens[index])
                };
                fullScreenWindow.Deactivated += OnFullScreenWindowDeactivated;
                fullScreenWindow.Show();
            }
        }

        void OnFullScreenWindowDeactivated(object sender, EventArgs e)
        {
            FullScreenWindowDeactivated?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// The channels side by side as the effective layout says, each turned by its rotation;
        /// mirroring flips the whole screen.
        /// </summary>
        static UIElement CreateScreenContent(VideoPanelScreen screen)
        {
            var grid = new Grid();
            switch (screen.EffectiveLayout)
            {
                case VideoPanelScreenLayout.Merged:
                    AddChannel(grid, screen.PrimaryChannel, 1);
                    break;
                case VideoPanelScreenLayout.SideBySide:
                    AddChannel(grid, screen.PrimaryChannel, 1);
                    AddChannel(grid, screen.SecondaryChannel, 1);
                    break;
                case VideoPanelScreenLayout.WeightedSideBySide:
                    AddChannel(grid, screen.PrimaryChannel, screen.PrimaryChannel.PreferredAspectRatio);
                    AddChannel(grid, screen.SecondaryChannel, screen.SecondaryChannel.PreferredAspectRatio);
                    break;
            }
            if (screen.Mirror)
            {
                grid.RenderTransformOrigin = new Point(0.5, 0.5);
                grid.RenderTransform = new ScaleTransform(-1, 1);
            }
            return grid;
        }

        static void AddChannel(Grid grid, IVideoPanelChannel channel, double weight)
        {
            // A channel without a size yet gets an equal share.
            if (double.IsNaN(weight) || double.IsInfinity(weight) || weight <= 0)
                weight = 1;
            var host = new Border
            {
                Child = channel.CreateImageElement(),
                LayoutTransform = new RotateTransform(channel.RotationDegrees)
            };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(weight, GridUnitType.Star) });
            Grid.SetColumn(host, grid.Children.Count);
            grid.Children.Add(host);
        }
    }
}
