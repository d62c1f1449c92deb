/*
 * Turns a left-button drag on a VideoPanel into a choice of source and target screen. A press over
 * a screen records it, and once a move passes the system minimum drag distance a selection starts.
 * Each later move drags a half-size snapshot window under the cursor, marks the screen beneath
 * with the primary adorner, and hides the source adorner while over a screen. Releasing the button
 * raises SelectionCompleted with both screens, while a move with the button already up, Escape in
 * the drag window, disabling, or the source screen leaving the panel cancels through
 * CancelSelection, the shared cleanup path.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using cytaRia;
using zensaNix;
using zensaNix.VideoPanel;

namespace Views
{
    internal sealed partial class ScreenSelector
    {
        #region Static fields

        /// <summary>
        /// Shared by every instance and filled only from the first dictionary passed to Attach;
        /// later dictionaries are ignored.
        /// </summary>
        private static Pen borderPen;
        private static Brush overlayBrush;
        private static Style windowStyle;

        #endregion

        private readonly VideoPanel videoPanel;

        #region Variables

        /// <summary>
        /// Set on each left press (null when the press misses every screen), and cleared on release
        /// or cancel; mouse moves do nothing while it is null.
        /// </summary>
        private VideoPanelScreen sourceScreen;
        /// <summary>
        /// Kept in PointToScreen coordinates so the drag threshold compares like with like even if
        /// the panel moves.
        /// </summary>
        private Point mouseDownPoint;
        private bool isSuspended;

        private Adorner sourceAdorner;

        #region Temporary variables for dragging

        /// <summary>
        /// Together with targetAdorner, this only holds a value during a drag and is reset by
        /// CancelSelection.
        /// </summary>
        private VideoPanelScreen targetScreen;
        private Adorner targetAdorner;
        private Window dragWindow;

        #endregion

        /// <summary>
        /// The primary factory decorates the screen under the cursor during a drag; either may be
        /// null, which just means no adorner is added.
        /// </summary>
        private Func<UIElement, Adorner> primaryAdornerFactory;
        private Func<UIElement, Adorner> secondaryAdornerFactory;
        private Style overlayStyle;

        private bool isEnabled = true;

        /// <summary>
        /// Changed only through the compare-exchange loops below, never with a plain assignment.
        /// </summary>
        private EventHandler<ScreenChangedEventArgs> selectionCompleted;
        private bool isSelecting;
        private EventHandler selectingStateChanged;

        #endregion

        /// <summary>
        /// Preview (tunneling) events reach the selector before the panel's child elements handle
        /// the mouse.
        /// </summary>
        public ScreenSelector(VideoPanel panel)
        {
            videoPanel = panel;

            videoPanel.PreviewMouseDown += OnPreviewMouseDown;
            videoPanel.PreviewMouseUp += OnPreviewMouseUp;
            videoPanel.PreviewMouseMove += OnPreviewMouseMove;
        }

        #region Static methods

        /// <summary>
        /// Looked up in the dictionary handed to Attach; the pen must exist there, because a
        /// missing entry gives null and Freeze then throws.
        /// </summary>
        public static readonly string PenResourceKey = EncryptedResourceLoader.GetString(382302744);
        public static readonly string StyleResourceKey = EncryptedResourceLoader.GetString(382302753);

        /// <summary>
        /// Loads the shared resources before creating the selector, so the factories below capture
        /// a non-null pen and brush.
        /// </summary>
        public static ScreenSelector Attach(VideoPanel panel, ResourceDictionary resources)
        {
            LoadResources(resources);

            var selector = new ScreenSelector(panel);

            // Create adorners
            selector.SetPrimaryAdornerFactory(element => new CornerAdorner(element, borderPen));
            selector.SetSecondaryAdornerFactory(element => new CrossMarkAdorner(element, borderPen, overlayBrush));

            // Set style
            selector.SetOverlayStyle(windowStyle);

            return selector;
        }

        private static void LoadResources(ResourceDictionary resources)
        {
            if (borderPen == null)
            {
                borderPen = (Pen)resources[PenResourceKey];
                // Frozen so the one pen can be shared by every adorner and selector instance.
                borderPen.Freeze();
            }

            if (overlayBrush == null)
            {
                // Half-transparent white, built in code, not read from the dictionary.
                overlayBrush = new SolidColorBrush { Color = Colors.White, Opacity = 0.5 };
                overlayBrush.Freeze();
            }

            if (windowStyle == null)
            {
                windowStyle = (Style)resources[StyleResourceKey];
            }
        }

        #endregion

        #region Properties

        public Func<UIElement, Adorner> GetPrimaryAdornerFactory()
        {
            return primaryAdornerFactory;
        }

        public void SetPrimaryAdornerFactory(Func<UIElement, Adorner> factory)
        {
            primaryAdornerFactory = factory;
        }

        public Func<UIElement, Adorner> GetSecondaryAdornerFactory()
        {
            return secondaryAdornerFactory;
        }

        public void SetSecondaryAdornerFactory(Func<UIElement, Adorner> factory)
        {
            secondaryAdornerFactory = factory;
        }

        public Style GetOverlayStyle()
        {
            return overlayStyle;
        }

        public void SetOverlayStyle(Style style)
        {
            overlayStyle = style;
        }

        /// <summary>
        /// Only a real change calls OnIsEnabledChanged; turning it off cancels any drag in
        /// progress.
        /// </summary>
        public bool IsEnabled
        {
            get { return isEnabled; }
            set
            {
                if (value != isEnabled)
                {
                    isEnabled = value;
                    OnIsEnabledChanged();
                }
            }
        }

        #endregion

        #region Public events

        #region SelectionCompleted

        /// <summary>
        /// Lock-free add: if another thread swaps the field between the read and the exchange,
        /// CompareExchange returns that newer value and the loop retries on it.
        /// </summary>
        public void AddSelectionCompleted(EventHandler<ScreenChangedEventArgs> handler)
        {
            EventHandler<ScreenChangedEventArgs> previous, current = selectionCompleted;
            do
            {
                previous = current;
                EventHandler<ScreenChangedEventArgs> combined = previous + handler;
                current = System.Threading.Interlocked.CompareExchange(ref selectionCompleted, combined, previous);
            } while (current != (object)previous);
        }

        /// <summary>
        /// Same retry loop as the add; removing a handler that is not subscribed leaves the list
        /// unchanged.
        /// </summary>
        public void RemoveSelectionCompleted(EventHandler<ScreenChangedEventArgs> handler)
        {
            EventHandler<ScreenChangedEventArgs> previous, current = selectionCompleted;
            do
            {
                previous = current;
                EventHandler<ScreenChangedEventArgs> remaining = previous - handler;
                current = System.Threading.Interlocked.CompareExchange(ref selectionCompleted, remaining, previous);
            } while (current != (object)previous);
        }

        #endregion

        #region IsSelecting

        public bool IsSelecting()
        {
            return isSelecting;
        }

        /// <summary>
        /// The event fires only on a real change, so repeated cancels raise it at most once.
        /// </summary>
        private void SetIsSelecting(bool value)
        {
            if (value != isSelecting)
            {
                isSelecting = value;
                DelegateHelper.RaiseEvent(this, selectingStateChanged);
            }
        }

        public void AddSelectingStateChanged(EventHandler handler)
        {
            EventHandler previous, current = selectingStateChanged;
            do
            {
                previous = current;
                EventHandler combined = previous + handler;
                current = System.Threading.Interlocked.CompareExchange(ref selectingStateChanged, combined, previous);
            } while (current != (object)previous);
        }

        public void RemoveSelectingStateChanged(EventHandler handler)
        {
            EventHandler previous, current = selectingStateChanged;
            do
            {
                previous = current;
                EventHandler remaining = previous - handler;
                current = System.Threading.Interlocked.CompareExchange(ref selectingStateChanged, remaining, previous);
            } while (current != (object)previous);
        }
        #endregion

        #endregion

        #region Private methods

        private void OnIsEnabledChanged()
        {
            if (!IsEnabled)
            {
                CancelSelection();
            }
        }

        private void OnSelectionCompleted(ScreenChangedEventArgs e)
        {
            if (selectionCompleted != null)
                selectionCompleted(this, e);
        }

        #endregion

        private void OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Other buttons and a disabled selector leave the stored source screen as it was.
            if (e.ChangedButton == MouseButton.Left && IsEnabled)
            {
                Point position = e.GetPosition(videoPanel);
                sourceScreen = videoPanel.ScreenHitTest(position);
                if (sourceScreen != null)
                {
                    mouseDownPoint = videoPanel.PointToScreen(position);
                }
            }
        }

        private void OnPreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                if (IsSelecting())
                {
                    // The target may be null when the button is released outside any screen; args
                    // are built before CancelSelection because that call clears sourceScreen.
                    var target = videoPanel.ScreenHitTest(e.GetPosition(videoPanel));
                    var args = new ScreenChangedEventArgs(sourceScreen, target);
                    CancelSelection();
                    // Raised after cleanup, so handlers see IsSelecting() already false and no
                    // drag window.
                    OnSelectionCompleted(args);
                }

                // Cleared even when no drag started, so a plain click cannot later begin a
                // selection.
                sourceScreen = null;
            }
        }

        private void OnPreviewMouseMove(object sender, MouseEventArgs e)
        {
            // Runs first, so a source screen removed from the panel mid-gesture ends the drag
            // before any threshold or window work.
            ValidateSourceScreen();

            if (sourceScreen == null)
                return;

            if (isSuspended)
                return;

            // The button can be released without a MouseUp reaching the panel; a move with it up
            // cancels instead of leaving a stale drag.
            if ((e.LeftButton & MouseButtonState.Pressed) != MouseButtonState.Pressed)
            {
                CancelSelection();
            }
            else
            {
                if (!IsSelecting())
                {
                    // With a minimum distance of 4, an offset of (3, 2) does nothing, while (5, 0)
                    // starts the selection because either axis alone is enough.
                    var offset = videoPanel.PointToScreen(e.GetPosition(videoPanel)) - mouseDownPoint;
                    if (Math.Abs(offset.X) >= SystemParameters.MinimumHorizontalDragDistance ||
                        Math.Abs(offset.Y) >= SystemParameters.MinimumVerticalDragDistance)
                    {
                        StartSelection(e);
                    }
                }

                if (IsSelecting())
                {
                    UpdateDrag(e);
                }
            }
        }

        private void ValidateSourceScreen()
        {
            if (sourceScreen != null && !videoPanel.Screens.Contains(sourceScreen))
            {
                CancelSelection();
            }
        }

        /// <summary>
        /// The drag window follows the cursor, and the source adorner stays visible only while the
        /// cursor is over no screen.
        /// </summary>
        private void UpdateDrag(MouseEventArgs e)
        {
            var position = e.GetPosition(videoPanel);
            // Passed through DpiHelper.PointFromDevice before it sets the window's Left and Top.
            var screenPoint = DpiHelper.PointFromDevice(videoPanel.PointToScreen(position));

            MoveDragWindow(screenPoint);

            var target = videoPanel.ScreenHitTest(position);
            UpdateTargetScreen(target);

            if (sourceAdorner != null)
            {
                sourceAdorner.Visibility = target == null ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Captures the source screen content as a bitmap and shows it in a borderless, topmost,
        /// 75%-opaque window at half the content size: 400×300 content gives a 200×150 window.
        /// </summary>
        private void CreateDragWindow()
        {
            var content = videoPanel.GetScreenContentElement(sourceScreen);
            var size = content.RenderSize;
            BitmapSource snapshot = ControlHelper.CaptureScreen(content);

            var image = new Image { Source = snapshot };

            dragWindow = new Window
            {
                WindowStyle = WindowStyle.None,
                Topmost = true,
                ShowInTaskbar = false,
                ShowActivated = false,
                WindowStartupLocation = WindowStartupLocation.Manual,

                Width = 0.5 * size.Width,
                Height = 0.5 * size.Height,
                ResizeMode = ResizeMode.NoResize,
                Opacity = 0.75,
                AllowsTransparency = true,
                Style = GetOverlayStyle(),
                Content = image
            };
            

            // Escape inside the drag window cancels the whole selection, not only the window.
            dragWindow.PreviewKeyDown += (sender, e) =>
            {
                if (e.Key == Key.Escape)
                {
                    CancelSelection();
                    e.Handled = true;
                }
            };

            // This is the only place in this file that turns selection on; CloseDragWindow turns
            // it off.
            SetIsSelecting(true);
        }

        /// <summary>
        /// Centers the window on the point: for (500, 400) and a 200×150 window, Left is 400 and
        /// Top 325. It needs dragWindow to exist, so it is only reached while selecting.
        /// </summary>
        private void MoveDragWindow(Point point)
        {
            dragWindow.Left = point.X - dragWindow.Width/2;
            dragWindow.Top = point.Y - dragWindow.Height/2;
        }

        private void UpdateTargetScreen(VideoPanelScreen screen)
        {
            // Returning when the target is unchanged stops the adorner being rebuilt on every
            // mouse move.
            if (screen == targetScreen)
                return;

            // The old adorner is removed before the new one is added, so at most one target
            // adorner exists at a time.
            RemoveAdorner(targetScreen, targetAdorner);
            targetAdorner = null;
            targetScreen = screen;

            if (screen != null)
            {
                targetAdorner = AddAdorner(screen, GetPrimaryAdornerFactory());
            }
        }

        /// <summary>
        /// Returns null when there is no factory, the element has no adorner layer, or the factory
        /// returns null; RemoveAdorner then ignores that null.
        /// </summary>
        private Adorner AddAdorner(VideoPanelScreen screen, Func<UIElement, Adorner> factory)
        {
            var element = videoPanel.GetScreenContentElement(screen);

            if (factory != null)
            {
                var layer = AdornerLayer.GetAdornerLayer(element);
                if (layer != null)
                {
                    var adorner = factory(element);
                    if (adorner != null)
                    {
                        layer.Add(adorner);
                        return adorner;
                    }
                }
            }

            return null;
        }

        private void RemoveAdorner(VideoPanelScreen screen, Adorner adorner)
        {
            // Screens no longer in the panel are skipped, since their content element cannot be
            // looked up.
            if (screen == null || adorner == null || !videoPanel.Screens.Contains(screen))
            {
                return;
            }

            var layer = AdornerLayer.GetAdornerLayer(videoPanel.GetScreenContentElement(screen));
            layer?.Remove(adorner);
        }

        /// <summary>
        /// Releases capture, closes the window and clears both screens with their adorners; each
        /// step checks for null, so calling it with nothing in progress does nothing.
        /// </summary>
        private void CancelSelection()
        {
            if (videoPanel.IsMouseCaptured) videoPanel.ReleaseMouseCapture();

            CloseDragWindow();
            RemoveAdorner(targetScreen, targetAdorner);
            targetAdorner = null;
            targetScreen = null;
            RemoveAdorner(sourceScreen, sourceAdorner);
            sourceAdorner = null;
            sourceScreen = null;
        }

        private void CloseDragWindow()
        {
            // The state goes false, and its event fires, before the window is closed.
            SetIsSelecting(false);

            if (dragWindow != null)
            {
                dragWindow.Close();
                dragWindow = null;
            }
        }
    }
}
