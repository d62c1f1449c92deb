/*
 * Main window code-behind that hands closing, drag-and-drop and the bare F5 key to a
 * MainWindowViewModel and rebuilds the ribbon's tabs from resources of the active module's view.
 * When the DataContext changes, the window moves its PropertyChanged subscription to the new view
 * model and queues a ribbon rebuild at Background priority. Ribbon minimizing and drop-down state
 * feed a read-only RibbonAwareContentMargin property that the layout can bind to. A
 * PowerManagement instance tied to the current view model is created by EnableInputBlocking,
 * replaced on DataContext changes and disposed when the window closes.
 */
using System;
using System.Linq;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Fluent;

using cymeRo.ViewModel;
using zensaNix;

namespace App.Views
{
   /// <summary>
   /// Interaction logic for MainWindow.xaml
   /// </summary>
   public sealed partial class MainWindow : Window
   {
      public MainWindow()
      {
         InitializeComponent();
         // Subscribing here means every later DataContext assignment rewires view-model events and
         // rebuilds the ribbon tabs.
         DataContextChanged += OnDataContextChanged;
         WindowSettingsManager.Attach(this, "MainWindow");
      }

      /// <summary>
      /// Registered read-only, so only this class can set the value through the key; the default is
      /// a zero margin on all sides.
      /// </summary>
      private static readonly DependencyPropertyKey RibbonAwareContentMarginPropertyKey =
         DependencyProperty.RegisterReadOnly("RibbonAwareContentMargin", typeof(Thickness), typeof(MainWindow), 
                                             new PropertyMetadata(new Thickness(0)));
      /// <summary>DependencyProperty for RibbonAwareContentMargin property.</summary>
      public static readonly DependencyProperty RibbonAwareContentMarginProperty =
          RibbonAwareContentMarginPropertyKey.DependencyProperty;

      /// <summary>
      /// The tab control inside the ribbon template stays null until OnRibbonLoaded finds it, so
      /// the activation handlers check it first.
      /// </summary>
      private RibbonTabControl RibbonTabControl;
      /// <summary>
      /// The tab that was selected before the most recent ribbon rebuild; it is restored when a
      /// rebuild leaves no selection.
      /// </summary>
      private RibbonTabItem mLastSelectedTabItem;
      /// <summary>
      /// Non-null only between EnableInputBlocking and DisableInputBlocking.
      /// </summary>
      private PowerManagement mPowerManagement;

      private MainWindowViewModel ViewModel
      {
         get { return (MainWindowViewModel)DataContext; }
      }

      private FrameworkElement ActiveModuleView
      {
         get
         {
            // Finds the container generated for the active module in MainTabControl and returns
            // the first UserControl below it in the visual tree, or null when there is no view
            // model or no module.
            var am = ViewModel?.ActiveModule;
            if (am == null) return null;
            return MainTabControl.ItemContainerGenerator.ContainerFromItem(am)
                                 .EnumerateVisualDescendants<UserControl>()
                                 .FirstOrDefault();
         }
      }

      private void OnLoaded(object sender, RoutedEventArgs e)
      {
         ExecuteAgain.IfDebugAttachedOrBugIdEquals("GBS*KF)ipQ", new object[] { this, sender, e });
      }

      protected override void OnClosing(CancelEventArgs e)
      {
         base.OnClosing(e);
         // The view model is asked only when no earlier handler has cancelled; a false from
         // ConfirmClose keeps the window open.
         if (!e.Cancel) e.Cancel = !ViewModel.ConfirmClose();
      }

      protected override void OnClosed(EventArgs e)
      {
         base.OnClosed(e);
         this.DisableInputBlocking();
      }

      protected override void OnDeactivated(EventArgs e)
      {
         // While the window is inactive, the ribbon's drop-down popup is scaled to zero and so is
         // not drawn; OnActivated puts back the identity transform.
         if (RibbonTabControl != null) RibbonTabControl.DropDownPopup.RenderTransform = new ScaleTransform(0, 0);
         base.OnDeactivated(e);
      }

      protected override void OnActivated(EventArgs e)
      {
         base.OnActivated(e);
         if (RibbonTabControl != null) RibbonTabControl.DropDownPopup.RenderTransform = Transform.Identity;
      }

      /// <summary>
      /// The cursor position at drag entry, relative to the window, lets DragPopup move by the
      /// distance dragged since then.
      /// </summary>
      private Point mPopupRelativeDragStart;

      protected override void OnDragEnter(DragEventArgs e)
      {
         this.mPopupRelativeDragStart = e.GetPosition(this);
         DragPopup.HorizontalOffset = DragPopup.VerticalOffset = 0;
         e.Effects = ViewModel.OnDragEnter(e.Data) 
                     ? DragDropEffects.Move 
                     : DragDropEffects.None;
         e.Handled = true;
         base.OnDragEnter(e);
      }

      protected override void OnDragOver(DragEventArgs e)
      {
         // Effects are recomputed on each move, so the view model can accept or refuse the data as
         // the cursor travels.
         e.Effects = ViewModel.OnDragOver(e.Data) 
                     ? DragDropEffects.Move 
                     : DragDropEffects.None;
         e.Handled = true;
         if (DragPopup.IsOpen)
         {
            var p = e.GetPosition(this);
            // Example: entry at (100, 50) and cursor now at (130, 40) give offsets of 30 and -10.
            DragPopup.HorizontalOffset = p.X - mPopupRelativeDragStart.X;
            DragPopup.VerticalOffset = p.Y - mPopupRelativeDragStart.Y;
         }
         base.OnDragOver(e);
      }

      protected override void OnDrop(DragEventArgs e)
      {
         // The event is marked handled only when the view model reports that it consumed the drop.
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
         if (!e.Handled)
         {
            // Only a bare F5 acts, and only if no earlier handler took the key; the toggle's
            // result decides whether the key counts as handled.
            if (e.Key == Key.F5 && Keyboard.Modifiers == ModifierKeys.None) e.Handled = StartStopKeyDown();
         }
      }

      private bool StartStopKeyDown()
      {
         // Without a view model the key is left unhandled.
         if (ViewModel != null) return ViewModel.Recorder.ToggleStartStop();
         return false;
      }

      private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
      {
         var vmOld = e.OldValue as MainWindowViewModel;
         // Unsubscribing the old view model keeps its property changes from reaching this window
         // after it is replaced.
         if (vmOld != null) vmOld.PropertyChanged -= OnViewModelChanged;
         var vmNew = e.NewValue as MainWindowViewModel;
         if (vmNew != null) vmNew.PropertyChanged += OnViewModelChanged;
         // The rebuild is queued at Background priority, so dispatcher work at higher priorities,
         // such as bindings and layout for the new DataContext, runs before the ribbon is rebuilt
         // from the module view.
         Dispatcher.BeginInvoke(new Action(() =>
         {
            if (System.Diagnostics.Debugger.IsAttached)
               System.Diagnostics.Process.GetCurrentProcess().Kill();
            RibbonTabItem[] newTabs = new RibbonTabItem[] { };
            var currentModuleView = ActiveModuleView;
            if (currentModuleView != null)
            {
               // Each name the module lists is resolved as a resource from its view; a resource
               // that is not a RibbonTabItem makes Cast throw.
               newTabs = ViewModel.ActiveModule.ResourceNamesForRibbonTabs
                                        .Select(currentModuleView.FindResource)
                                        .Cast<RibbonTabItem>()
                                        .ToArray();
            }
            // If the ribbon already shows exactly these tabs in this order, nothing changes,
            // including the selection.
            if (newTabs.SequenceEqual(RibbonControl.Tabs)) return;
            // This is captured before Clear so it can become mLastSelectedTabItem once the rebuild
            // is done.
            RibbonTabItem selectedTab = RibbonControl.SelectedTabItem;
            RibbonControl.Tabs.Clear();
            RibbonControl.ContextualGroups.Clear();
            foreach (RibbonTabItem tab in newTabs)
            {
               // A contextual group shared by several tabs is added only once and made visible.
               if (tab.Group != null && !RibbonControl.ContextualGroups.Contains(tab.Group))
               {
                  RibbonControl.ContextualGroups.Add(tab.Group);
                  tab.Group.Visibility = Visibility.Visible;
               }
               RibbonControl.Tabs.Add(tab);
            }
            // If refilling left nothing selected, the remembered tab is used when it is visible
            // and present again; otherwise the first visible tab is used, or null if there is
            // none.
            if (RibbonControl.SelectedTabItem == null)
            {
               var restoreLastSelected =
                  mLastSelectedTabItem != null && mLastSelectedTabItem.IsVisible &&
                  RibbonControl.Tabs.Contains(mLastSelectedTabItem);
               RibbonControl.SelectedTabItem = restoreLastSelected ? mLastSelectedTabItem
                                                                   : RibbonControl.Tabs.FirstOrDefault(_ => _.IsVisible);
            }
            // Example: module A with tab X selected, then a switch to B, stores X; switching back
            // to A then restores X.
            mLastSelectedTabItem = selectedTab;
         }), DispatcherPriority.Background);
         // This runs at once, before the queued rebuild; it recreates active blocking so it is
         // bound to the new view model.
         if (mPowerManagement != null)
         {
            DisableInputBlocking();
            EnableInputBlocking();
         }
      }

      private void OnViewModelChanged(object sender, PropertyChangedEventArgs e)
      {
         ExecuteAgain.IfDebugAttachedOrBugIdEquals("GBS*7F)l/;", new object[] { this, sender, e });
      }

      private void OnModuleChanged(object sender, PropertyChangedEventArgs e)
      {
         ExecuteAgain.IfDebugAttachedOrBugIdEquals("GBS*eF)jNb", new object[] { this, sender, e });
      }



      /// <summary>
      /// The setter is private, so outside code can only read or bind the value.
      /// </summary>
      public Thickness RibbonAwareContentMargin
      {
         get { return (Thickness)GetValue(RibbonAwareContentMarginProperty); }
         private set { SetValue(RibbonAwareContentMarginPropertyKey, value); }
      }

      internal bool TrySelectTab(string resourceName)
      {
         // A tab is selected only when the active module view resolves the name to a RibbonTabItem
         // that is visible and currently in the ribbon; the result tells whether that happened.
         var tab = ActiveModuleView?.TryFindResource(resourceName) as RibbonTabItem;
         if (tab != null &&
             tab.IsVisible &&
             RibbonControl.Tabs.Contains(tab))
         {
            tab.IsSelected = true;
            return true;
         }
         return false;
      }

      private void OnRibbonLoaded()
      {
         // The control named "TabControl" is taken from the applied ribbon template, so the
         // template must already be applied.
         RibbonTabControl = (RibbonTabControl)RibbonControl.Template.FindName("TabControl", RibbonControl);
         RibbonControl.IsMinimizedChanged += OnRibbonIsMinimizedChanged;
         ControlHelper.AddPropertyValueChangedHandler(RibbonTabControl, RibbonTabControl.IsDropDownOpenProperty,
            (sender, e) =>
            {
               // A drop-down that opens while the window is inactive is closed at once; any other
               // change recomputes the content margin.
               if (RibbonTabControl.IsDropDownOpen && !IsActive)
               {
                  RibbonTabControl.IsDropDownOpen = false;
               }
               else AdjustRibbonAwareContentMargin();
            }
         );
      }

      private void OnRibbonIsMinimizedChanged(object sender, DependencyPropertyChangedEventArgs e)
      {
         AdjustRibbonAwareContentMargin();
      }

      private void AdjustRibbonAwareContentMargin()
      {
         var margin = new Thickness(0);
         // Example: minimized with the drop-down open gives a top margin of 92; minimized with it
         // closed, or not minimized, gives 0.
         if (RibbonControl.IsMinimized && RibbonTabControl.IsDropDownOpen)
         {
            margin.Top = 92;
         }
         RibbonAwareContentMargin = margin;
      }

      private void OnMinimizeClick(object sender, RoutedEventArgs e)
      {
         RibbonControl.IsMinimized = !RibbonControl.IsMinimized;
      }



      private void EnableInputBlocking()
      {
         var vm = ViewModel;
         if (vm != null)
         {
            // The delegate is bound to this view model instance, so a different view model needs a
            // new PowerManagement.
            mPowerManagement = new PowerManagement(this, vm.GetCurrentPowerManagementDenies);
         }
      }

      private void DisableInputBlocking()
      {
         if (mPowerManagement != null)
         {
            // The instance is disposed and cleared, so a second call does nothing.
            mPowerManagement.Dispose();
            mPowerManagement = null;
         }
      }

      private async void ResetIsDropDownOpen()
      {
         // The drop-down is closed at Background priority, after pending higher-priority
         // dispatcher work.
         await Dispatcher.InvokeAsync(() => RibbonTabControl.IsDropDownOpen = false, DispatcherPriority.Background);
      }
   }
}
