/*
 * Code-behind for the main WPF window: it keeps the Fluent ribbon in step with the main view model
 * and passes window events on to that view model. The view model arrives through DataContext. A
 * change of its ActiveModule moves a subscription to that module and rebuilds the ribbon tabs, at
 * background dispatcher priority, from the tab resource names the module lists and the resources
 * its rendered view holds. Drag-and-drop, closing and the F5 key are handed to the view model. A
 * PowerManagement object built from the window and the view model is created on load, recreated
 * when the data context changes and disposed on close. A read-only dependency property exposes a
 * content margin that follows the minimized ribbon's drop-down.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Fluent;
using cymeRo.ViewModel;
using zensaNix;
using zensaNix.PowerManagement;
using Binding = System.Windows.Data.Binding;

namespace Views
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Pointer position at drag entry, in window coordinates; OnDragOver offsets the drag popup
        /// by the distance moved from this point.
        /// </summary>
        private Point dragStartPosition;
        /// <summary>
        /// Set in OnLoaded and null until then, which is why the activation handlers check it
        /// before use.
        /// </summary>
        private RibbonTabControl ribbonTabControl;
        /// <summary>
        /// Tab that was selected just before the previous ribbon rebuild, used as the fallback
        /// selection when a later rebuild leaves none selected.
        /// </summary>
        private RibbonTabItem lastSelectedTab;
        /// <summary>
        /// Null before load and after close; OnDataContextChanged rebuilds it only when it already
        /// exists, so a data context set before load doesn't create it early.
        /// </summary>
        private PowerManagement powerManagement;
        /// <summary>
        /// Module whose PropertyChanged is currently hooked, kept so the handler is removed from
        /// exactly that instance when ActiveModule changes.
        /// </summary>
        private ModuleViewModelBase subscribedModule;
        public MainWindow()
        {
            InitializeComponent();
            DataContextChanged += OnDataContextChanged;
            WindowSettingsManager.Attach(this, EncryptedResourceLoader.GetString(382302349));
        }

        /// <summary>
        /// Only the private setter of RibbonAwareContentMargin can write the value through this
        /// key; it defaults to zero thickness.
        /// </summary>
        private static readonly DependencyPropertyKey RibbonAwareContentMarginPropertyKey = DependencyProperty.RegisterReadOnly(nameof(RibbonAwareContentMargin), typeof(Thickness), typeof(MainWindow), new PropertyMetadata(new Thickness(0.0)));

        public static readonly DependencyProperty RibbonAwareContentMarginProperty = RibbonAwareContentMarginPropertyKey.DependencyProperty;

        private MainWindowViewModel GetViewModel()
        {
            // Hard cast: a DataContext of another type throws here, while a null one yields null,
            // which callers using ?. rely on.
            return (MainWindowViewModel)DataContext;
        }

        private FrameworkElement GetActiveModuleView()
        {
            var activeModule = GetViewModel()?.ActiveModule;
            if (activeModule != null)
            {
                // Takes the container generated for the active module and uses the first
                // UserControl below it as the module's view; ribbon tab resources are looked up
                // from this element.
                return modulesTabControl.ItemContainerGenerator.ContainerFromItem(activeModule).EnumerateVisualDescendants<UserControl>().FirstOrDefault();
            }

            return null;

        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // This must run before the ActiveModule handling below, because that handling queues
            // CloseDropDown, which uses ribbonTabControl.
            AttachRibbonTabControl();
            CreatePowerManagement();
            // The module that was active before the window loaded is taken up as a change.
            OnViewModelPropertyChanged(DataContext, new PropertyChangedEventArgs(nameof(MainWindowViewModel.ActiveModule)));
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);
            if (!e.Cancel)
            {
                // Asked only when no earlier handler has cancelled; a false result from
                // ConfirmClose keeps the window open.
                e.Cancel = !GetViewModel().ConfirmClose();
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // Released only once the window has actually closed, so a cancelled close keeps it in
            // place.
            DisposePowerManagement();
        }

        protected override void OnDeactivated(EventArgs e)
        {
            if (ribbonTabControl != null)
            {
                // Scaling the drop-down popup to zero hides it while the window is inactive
                // without closing it; OnActivated restores the identity transform.
                ribbonTabControl.DropDownPopup.RenderTransform = new ScaleTransform(0, 0);
            }
            base.OnDeactivated(e);
        }

        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            if (ribbonTabControl != null)
            {
                ribbonTabControl.DropDownPopup.RenderTransform = Transform.Identity;
            }
        }

        protected override void OnDragEnter(DragEventArgs e)
        {
            // The start point and the zeroed popup offsets form the baseline that OnDragOver
            // measures from.
            dragStartPosition = e.GetPosition(this);
            dragPopup.HorizontalOffset = 0;
            dragPopup.VerticalOffset = 0;
            // Move is the only effect offered, and the view model decides whether the data is
            // accepted.
            e.Effects = GetViewModel().OnDragEnter(e.Data) ? DragDropEffects.Move : DragDropEffects.None;
            e.Handled = true;
            base.OnDragEnter(e);
        }

        protected override void OnDragOver(DragEventArgs e)
        {
            e.Effects = GetViewModel().OnDragOver(e.Data) ? DragDropEffects.Move : DragDropEffects.None;
            e.Handled = true;
            if (dragPopup.IsOpen)
            {
                Point position = e.GetPosition(this);
                // Example: entering at (100, 50) and moving to (130, 40) places the popup at
                // offset (30, -10).
                dragPopup.HorizontalOffset = position.X - dragStartPosition.X;
                dragPopup.VerticalOffset = position.Y - dragStartPosition.Y;
            }
            base.OnDragOver(e);
        }

        protected override void OnDrop(DragEventArgs e)
        {
            // Handled reflects whether the view model took the drop.
            e.Handled = GetViewModel().OnDrop(e.Data);
            base.OnDrop(e);
        }

        protected override void OnDragLeave(DragEventArgs e)
        {
            e.Handled = GetViewModel().OnDragLeave(e.Data);
            base.OnDragLeave(e);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (!e.Handled)
            {
                // Only plain F5 with no modifiers toggles recording, and only when no other
                // element handled the key; Handled follows the toggle's result.
                if (e.Key == Key.F5 && Keyboard.Modifiers == ModifierKeys.None)
                {
                    e.Handled = ToggleRecording();
                }
            }
        }

        private bool ToggleRecording()
        {
            // Guards the state where no view model is set.
            if (GetViewModel() == null)
            {
                return false;
            }
            return GetViewModel().Recorder.ToggleStartStop();
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // The PropertyChanged subscription moves from the old view model to the new one, so
            // only the current view model drives the ribbon.
            MainWindowViewModel oldViewModel = e.OldValue as MainWindowViewModel;
            if (oldViewModel != null)
            {
                oldViewModel.PropertyChanged -= OnViewModelPropertyChanged;
            }
            MainWindowViewModel newViewModel = e.NewValue as MainWindowViewModel;
            if (newViewModel != null)
            {
                newViewModel.PropertyChanged += OnViewModelPropertyChanged;
            }
            // Queued at Background priority, behind pending layout and rendering work, so the
            // module's view container can exist when tabs are looked up.
            Dispatcher.BeginInvoke(new Action(UpdateRibbonTabs), DispatcherPriority.Background);
            // Recreated so it holds the new view model's delegate; skipped before load, when
            // OnLoaded creates it instead.
            if (powerManagement != null)
            {
                DisposePowerManagement();
                CreatePowerManagement();
            }
        }

        /// <summary>
        /// A change of the active module moves the module's property-changed subscription to the
        /// new module, rebuilds the ribbon from its tabs once its view exists, and closes an open
        /// drop-down of the minimized ribbon.
        /// </summary>
        private void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(MainWindowViewModel.ActiveModule))
            {
                return;
            }
            if (subscribedModule != null)
            {
                subscribedModule.PropertyChanged -= OnActiveModulePropertyChanged;
            }
            subscribedModule = GetViewModel()?.ActiveModule;
            if (subscribedModule != null)
            {
                subscribedModule.PropertyChanged += OnActiveModulePropertyChanged;
            }
            Dispatcher.BeginInvoke(new Action(UpdateRibbonTabs), DispatcherPriority.Background);
            CloseDropDownLater();
        }

        private void OnActiveModulePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only a change in the list of tab resource names triggers a rebuild; other module
            // properties are ignored.
            if (e.PropertyName == nameof(ModuleViewModelBase.ResourceNamesForRibbonTabs))
            {
                Dispatcher.BeginInvoke(new Action(UpdateRibbonTabs), DispatcherPriority.Background);
            }
        }

        public Thickness RibbonAwareContentMargin
        {
            get => (Thickness)GetValue(RibbonAwareContentMarginProperty);
            // Written only by UpdateContentMargin.
            private set => SetValue(RibbonAwareContentMarginPropertyKey, value);
        }

        internal bool SelectTabByResourceKey(string resourceKey)
        {
            FrameworkElement view = GetActiveModuleView();
            if (view != null)
            {
                // Resolved through the active view's resources and accepted only if it is visible
                // and already in the ribbon; otherwise false is returned and nothing is selected.
                RibbonTabItem tab = view.TryFindResource(resourceKey) as RibbonTabItem;
                if (tab == null || !tab.IsVisible || !ribbon.Tabs.Contains(tab))
                {
                    return false;
                }
                tab.IsSelected = true;
                return true;
            }
            return false;
        }

        private void UpdateRibbonTabs()
        {
            // Starts empty, so without an active view the ribbon ends up with no tabs.
            RibbonTabItem[] tabs = new RibbonTabItem[0];
            FrameworkElement view = GetActiveModuleView();
            if (view != null)
            {
                // FindResource throws for a missing name, and the cast throws for a resource that
                // isn't a RibbonTabItem.
                tabs = GetViewModel().ActiveModule.ResourceNamesForRibbonTabs.Select(view.FindResource).Cast<RibbonTabItem>().ToArray();
            }
            // The same tabs in the same order leave the ribbon untouched, which keeps its
            // selection.
            if (tabs.SequenceEqual(ribbon.Tabs))
            {
                return;
            }
            // Read before clearing, because clearing the tabs can change the selection.
            RibbonTabItem selectedTab = ribbon.SelectedTabItem;
            ribbon.Tabs.Clear();
            ribbon.ContextualGroups.Clear();
            foreach (RibbonTabItem tab in tabs)
            {
                // A contextual group shared by several tabs is added only once and is made
                // visible.
                if (tab.Group != null && !ribbon.ContextualGroups.Contains(tab.Group))
                {
                    ribbon.ContextualGroups.Add(tab.Group);
                    tab.Group.Visibility = Visibility.Visible;
                }
                ribbon.Tabs.Add(tab);
            }
            // If no tab is selected after the rebuild, lastSelectedTab is restored when it is
            // visible and present; otherwise the first visible tab is chosen, or none.
            if (ribbon.SelectedTabItem == null)
            {
                bool restoreLast = lastSelectedTab?.IsVisible == true && ribbon.Tabs.Contains(lastSelectedTab);
                ribbon.SelectedTabItem = restoreLast ? lastSelectedTab : ribbon.Tabs.FirstOrDefault(a => a.IsVisible);
            }
            // The selection from just before this rebuild becomes the fallback for the next one.
            lastSelectedTab = selectedTab;
        }

        private async void CloseDropDownLater()
        {
            // Runs after pending higher-priority dispatcher work.
            await Dispatcher.InvokeAsync(CloseDropDown, DispatcherPriority.Background);
        }

        private void AttachRibbonTabControl()
        {
            ribbonTabControl = ribbon.TabControl;
            ribbon.IsMinimizedChanged += OnRibbonIsMinimizedChanged;
            // Watches the drop-down's open state, which both the content margin and the
            // inactive-window check depend on.
            ribbonTabControl.AddPropertyValueChangedHandler(Fluent.RibbonTabControl.IsDropDownOpenProperty, OnDropDownOpenChanged);
        }

        private void OnRibbonIsMinimizedChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            UpdateContentMargin();
        }

        private void OnDropDownOpenChanged(object sender, EventArgs e)
        {
            // A drop-down that opens while the window is inactive is closed at once, without
            // updating the margin in this call.
            if (ribbonTabControl.IsDropDownOpen && !IsActive)
            {
                ribbonTabControl.IsDropDownOpen = false;
                return;
            }
            UpdateContentMargin();
        }

        private void UpdateContentMargin()
        {
            var thickness = new Thickness(0);
            // Only a minimized ribbon with its drop-down open pushes the content down, with a top
            // margin of 92; every other state resets the margin to zero.
            if (ribbon.IsMinimized && ribbonTabControl.IsDropDownOpen)
            {
                thickness.Top = 92;
            }
            RibbonAwareContentMargin = thickness;
        }

        private void OnToggleMinimizeClick(object sender, RoutedEventArgs e)
        {
            ribbon.IsMinimized = !ribbon.IsMinimized;
        }

        private void CreatePowerManagement()
        {
            var viewModel = GetViewModel();
            if (viewModel != null)
            {
                // The view model's method is passed as a delegate and is not called here.
                powerManagement = new PowerManagement(this, viewModel.GetCurrentPowerManagementDenies);
            }
        }

        private void DisposePowerManagement()
        {
            if (powerManagement != null)
            {
                // Nulled after disposal, so repeated calls do nothing and OnDataContextChanged
                // treats power management as absent.
                powerManagement.Dispose();
                powerManagement = null;
            }
        }

        private bool CloseDropDown()
        {
            ribbonTabControl.IsDropDownOpen = false;
            // CloseDropDown is passed to Dispatcher.InvokeAsync as a Func<bool>, and
            // CloseDropDownLater doesn't read the false result.
            return false;
        }
    }
}
