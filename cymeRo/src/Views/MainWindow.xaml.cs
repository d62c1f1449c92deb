/*
 * Hosts the main ribbon window: its ribbon tabs come from resources of the active module's
 * UserControl and are rebuilt on the dispatcher after each DataContext change. Drag-and-drop, the
 * F5 key and close requests go to a MainWindowViewModel. The ribbon's template tab control, found
 * when the ribbon loads, drives a read-only content margin and has its drop-down collapsed while
 * the window is inactive. A PowerManagement object is created after Loaded, rebuilt on a
 * DataContext change only once one exists, and disposed when the window closes.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Fluent;
using cymeRo.ViewModel;
using zensaNix;

namespace Views
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml.
    /// </summary>
    public sealed partial class MainWindow : RibbonWindow
    {
        /// <summary>
        /// Pointer position when a drag entered the window; OnDragOver measures the popup offset
        /// from it.
        /// </summary>
        private Point beginDrag;
        /// <summary>
        /// Tab control taken from the ribbon template in OnRibbonLoaded; it stays null until then,
        /// so the activation handlers check it.
        /// </summary>
        private RibbonTabControl ribbonTabControl;
        /// <summary>
        /// Tab that was selected when the previous ribbon refresh began; a refresh can reselect it.
        /// </summary>
        private RibbonTabItem lastSelectedTabItem;

        public MainWindow()
        {
            InitializeComponent();

            // Moves the PropertyChanged subscription from the old view model to the new one, so
            // only the current view model reaches this window.
            DataContextChanged += (s, e) =>
            {
                var oldViewModel = e.OldValue as MainWindowViewModel;
                if (oldViewModel != null) oldViewModel.PropertyChanged -= OnViewModelPropertyChanged;
                var newViewModel = e.NewValue as MainWindowViewModel;
                if (newViewModel != null) newViewModel.PropertyChanged += OnViewModelPropertyChanged;
                // Background priority runs the refresh after higher-priority dispatcher work such
                // as layout, so the active module's container can be found.
                var ignored = Dispatcher.BeginInvoke(new Action(RefreshRibbonForActiveModule), DispatcherPriority.Background);
                // Power management is rebuilt here only if it already exists; before OnLoaded has
                // created it, a DataContext change creates nothing.
                if (powerManagement != null)
                {
                    DestroyPowerManagement();
                    CreatePowerManagement();
                }
            };

            WindowSettingsManager.Attach(this, StringTable.Get(-705153076));
        }


        /// <summary>
        /// The cast throws if DataContext holds another type, and yields null if DataContext is
        /// null.
        /// </summary>
        private MainWindowViewModel ViewModel { get { return (MainWindowViewModel)DataContext; } }

        private FrameworkElement ActiveModuleControl
        {
            get
            {
                // Returns null when there is no view model or no active module.
                var activeModule = ViewModel == null ? null : ViewModel.ActiveModule;
                if (activeModule == null) return null;
                // Looks up the container that moduleControl generated for the active module and
                // takes its first UserControl descendant, or null if it has none.
                return ControlHelper.EnumerateVisualDescendants<UserControl>(
                    moduleControl.ItemContainerGenerator.ContainerFromItem(activeModule)).FirstOrDefault();
            }
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Switches context before creating power management, so it is not created inside
            // the Loaded handler.
            await SynchronizationContextUtility.Switch();
            CreatePowerManagement();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);
            // Asks the view model only if nothing else cancelled the close; a false answer keeps
            // the window open.
            if (!e.Cancel) e.Cancel = !ViewModel.ConfirmClose();
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            DestroyPowerManagement();
        }

        protected override void OnDeactivated(EventArgs e)
        {
            // A zero scale hides the ribbon drop-down popup while the window is inactive;
            // OnActivated restores it with the identity transform.
            if (ribbonTabControl != null) ribbonTabControl.DropDownPopup.RenderTransform = new ScaleTransform(0, 0);
            base.OnDeactivated(e);
        }

        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            if (ribbonTabControl != null) ribbonTabControl.DropDownPopup.RenderTransform = Transform.Identity;
        }

        private static readonly DependencyPropertyKey RibbonAwareContentMarginPropertyKey =
            DependencyProperty.RegisterReadOnly("RibbonAwareContentMargin", typeof(Thickness), typeof(MainWindow), new PropertyMetadata(new Thickness(0)));

        /// <summary>
        /// Returns the margin needed for window content not to overlay the Ribbon control.
        /// </summary>
        public static readonly DependencyProperty RibbonAwareContentMarginProperty = RibbonAwareContentMarginPropertyKey.DependencyProperty;

        /// <summary>
        /// The setter is private, so only UpdateRibbonLayout changes this read-only property,
        /// through the key.
        /// </summary>
        public Thickness RibbonAwareContentMargin
        {
            get { return (Thickness)GetValue(RibbonAwareContentMarginProperty); }
            private set { SetValue(RibbonAwareContentMarginPropertyKey, value); }
        }

        protected override void OnDragEnter(DragEventArgs e)
        {
            // Resets the popup offsets so that it starts where the drag entered.
            beginDrag = e.GetPosition(this);
            exportDragPopup.HorizontalOffset = 0;
            exportDragPopup.VerticalOffset = 0;
            // Move is offered only when the view model accepts the data; otherwise None.
            e.Effects = ViewModel.OnDragEnter(e.Data) ? DragDropEffects.Move : DragDropEffects.None;
            e.Handled = true;
            base.OnDragEnter(e);
        }

        protected override void OnDragOver(DragEventArgs e)
        {
            e.Effects = ViewModel.OnDragOver(e.Data) ? DragDropEffects.Move : DragDropEffects.None;
            e.Handled = true;
            if (exportDragPopup.IsOpen)
            {
                Point currentPos = e.GetPosition(this);
                // The offset is the movement since entry: entering at (100, 50) and reaching (130,
                // 70) shifts the popup by (30, 20).
                exportDragPopup.HorizontalOffset = currentPos.X - beginDrag.X;
                exportDragPopup.VerticalOffset = currentPos.Y - beginDrag.Y;
            }
            base.OnDragOver(e);
        }

        protected override void OnDrop(DragEventArgs e)
        {
            e.Handled = ViewModel.OnDrop(e.Data);
            base.OnDrop(e);
        }

        protected override void OnDragLeave(DragEventArgs e)
        {
            e.Handled = ViewModel.OnDragLeave(e.Data);
            base.OnDragLeave(e);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);

            // F5 is taken only when base handling left the key unhandled and no modifier is held.
            if (!e.Handled)
            {
                switch (e.Key)
                {
                    case Key.F5:
                        if (Keyboard.Modifiers == ModifierKeys.None)
                        {
                            // Marks the key handled only if the recorder reports a toggle.
                            e.Handled = ToggleStartStop();
                        }
                        break;
                }
            }
        }

        private bool ToggleStartStop()
        {
            // Returns false when there is no view model.
            return ViewModel != null && ViewModel.Recorder.ToggleStartStop();
        }

        private void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
        }

        private void OnActiveModuleViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
        }

        internal bool SelectRibbonTab(string resourceName)
        {
            var moduleContent = ActiveModuleControl;
            if (moduleContent != null)
            {
                // TryFindResource searches the module control and its ancestors; the tab is
                // selected only if it is visible and is one of the ribbon's current tabs.
                var ribbonTab = moduleContent.TryFindResource(resourceName) as RibbonTabItem;
                if (ribbonTab != null && ribbonTab.IsVisible && ribbon.Tabs.Contains(ribbonTab))
                {
                    ribbonTab.IsSelected = true;
                    return true;
                }
            }
            return false;
        }

        private void RefreshRibbonForActiveModule()
        {
            if (Debugger.IsAttached)
            {
                Process.GetCurrentProcess().Kill();
            }

            // Keeps the tab that was selected before the clear; it becomes lastSelectedTabItem at
            // the end.
            var selectedTabItem = ribbon.SelectedTabItem;
            ribbon.Tabs.Clear();

            FrameworkElement moduleContent = ActiveModuleControl;
            if (moduleContent != null)
            {
                // Adds the active module's tabs in the order of its resource names; FindResource
                // throws if a name is missing, and the cast throws if a resource is not a
                // RibbonTabItem.
                foreach (var ribbonTab in ViewModel.ActiveModule.ResourceNamesForRibbonTabs.Select(moduleContent.FindResource).Cast<RibbonTabItem>().ToArray())
                {
                    ribbon.Tabs.Add(ribbonTab);
                }
                if (ribbon.SelectedTabItem == null)
                {
                    // Falls back to the earlier tab if it is in the new set, otherwise to the
                    // first visible tab. Switching from module A (tab X selected) to B stores X;
                    // switching back to A finds X among A's tabs and reselects it.
                    ribbon.SelectedTabItem = lastSelectedTabItem != null && lastSelectedTabItem.IsVisible && ribbon.Tabs.Contains(lastSelectedTabItem)
                                                ? lastSelectedTabItem
                                                : ribbon.Tabs.FirstOrDefault(ribbonTab => ribbonTab.IsVisible);
                }
            }
            lastSelectedTabItem = selectedTabItem;
        }

        private async void CloseRibbonDropDownLater()
        {
            // Defers the close to Background priority instead of closing at once.
            await Dispatcher.InvokeAsync(new Func<bool>(CloseRibbonDropDown), DispatcherPriority.Background);
        }

        private void OnRibbonLoaded()
        {
            ribbonTabControl = (RibbonTabControl)ribbon.Template.FindName("PART_TabControl", ribbon);
            ribbon.IsMinimizedChanged += (s_, e_) => UpdateRibbonLayout();
            // A drop-down that opens while the window is inactive is closed at once; any other
            // open or close updates the content margin.
            ControlHelper.AddPropertyValueChangedHandler(ribbonTabControl, RibbonTabControl.IsDropDownOpenProperty, (s_, e_) =>
                {
                    if (ribbonTabControl.IsDropDownOpen && !IsActive)
                    {
                        // In some weird cases, dropdown shows up even if window isn't active.
                        // We'll close it manually in that case.
                        ribbonTabControl.IsDropDownOpen = false;
                    }
                    else UpdateRibbonLayout();
                });
        }

        private void UpdateRibbonLayout()
        {
            var ribbonAwareContentMargin = new Thickness(0);
            // Top is 92 only while the ribbon is minimized and its drop-down is open, and 0 in
            // every other case; this needs ribbonTabControl, so it must run after OnRibbonLoaded.
            if (ribbon.IsMinimized && ribbonTabControl.IsDropDownOpen) ribbonAwareContentMargin.Top = 92;
            RibbonAwareContentMargin = ribbonAwareContentMargin;
        }

        private PowerManagement powerManagement;

        private void CreatePowerManagement()
        {
            var myViewModel = ViewModel;
            // Without a view model nothing is created and powerManagement keeps its current value.
            if (myViewModel != null) powerManagement = new PowerManagement(this, myViewModel.GetCurrentPowerManagementDenies);
        }

        private void DestroyPowerManagement()
        {
            if (powerManagement != null)
            {
                powerManagement.Dispose();
                // Clearing the field lets a later CreatePowerManagement start afresh and makes a
                // second destroy do nothing.
                powerManagement = null;
            }
        }

        private bool CloseRibbonDropDown()
        {
            ribbonTabControl.IsDropDownOpen = false;
            // The false result only satisfies the Func<bool> used by CloseRibbonDropDownLater.
            return false;
        }
    }
}
