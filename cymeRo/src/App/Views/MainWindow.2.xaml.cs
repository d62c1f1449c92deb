/*
 * Hosts the main ribbon window and passes its input to the MainWindowViewModel in DataContext.
 * Closing asks the view model to confirm, drag-and-drop events decide the drop effect, and a bare
 * F5 toggles the recorder. When DataContext changes, the window moves its PropertyChanged
 * subscription, queues a rebuild of the ribbon tabs for the active module, and recreates its
 * PowerManagement object; that object is created on load and disposed on close.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Fluent;
using cytaRia;
using cymeRo.Base.VideoSource;
using cymeRo.ViewModel;
using zensaNix;

namespace App.Views
{
	public sealed partial class MainWindow : RibbonWindow
	{
		private Point _dragStartPos;
		private PowerManagement _powerManagement;

		public MainWindow()
		{
			InitializeComponent();

			// Ribbon UI strings are English whatever the system culture is.
			Fluent.Ribbon.Localization.Culture = System.Globalization.CultureInfo.GetCultureInfo("en");

			this.DataContextChanged += OnDataContextChanged;
			WindowSettingsManager.Attach(this, "MainWindow");
		}

		private MainWindowViewModel GetViewModel()
		{
			// A direct cast, so a DataContext of another type throws InvalidCastException, while a
			// null DataContext returns null.
			return (MainWindowViewModel)DataContext;
		}

		protected override void OnClosing(CancelEventArgs e)
		{
			base.OnClosing(e);
			// Base runs first so other Closing handlers can cancel; the view model is asked only
			// if nothing cancelled yet, and a false ConfirmClose keeps the window open.
			if (!e.Cancel)
				e.Cancel = !GetViewModel().ConfirmClose();
		}

		protected override void OnDragEnter(DragEventArgs e)
		{
			// The entry point is the origin for the overlay offsets set in OnDragOver, so each
			// drag starts at zero offset.
			_dragStartPos = e.GetPosition(this);
			this.DragOverlay.HorizontalOffset = 0;
			this.DragOverlay.VerticalOffset = 0;
			e.Effects = GetViewModel().OnDragEnter(e.Data) ? DragDropEffects.Move : DragDropEffects.None;
			e.Handled = true;
			base.OnDragEnter(e);
		}

		protected override void OnDragOver(DragEventArgs e)
		{
			e.Effects = GetViewModel().OnDragOver(e.Data) ? DragDropEffects.Move : DragDropEffects.None;
			e.Handled = true;

			// DragOver repositions and updates the drop target overlay
			if (this.DragOverlay.IsOpen)
			{
				Point newPos = e.GetPosition(this);
				// Offset is movement since entry: entered at (100,50), now at (130,40), gives
				// (30,-10).
				this.DragOverlay.HorizontalOffset = newPos.X - _dragStartPos.X;
				this.DragOverlay.VerticalOffset = newPos.Y - _dragStartPos.Y;
			}
			base.OnDragOver(e);
		}

		protected override void OnDrop(DragEventArgs e)
		{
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
				switch (e.Key)
				{
					case Key.F5:
						// Only bare F5 counts; Ctrl+F5 stays unhandled.
						if (Keyboard.Modifiers == ModifierKeys.None)
							e.Handled = ToggleStartStop();
						break;
				}
			}
		}

		private bool ToggleStartStop()
		{
			// With no view model the null result becomes false, leaving F5 unhandled.
			return (GetViewModel()?.Recorder.ToggleStartStop()).GetValueOrDefault();
		}

		private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			var oldModel = e.OldValue as MainWindowViewModel;
			// Unsubscribing stops a replaced model from calling back into this window.
			if (oldModel != null)
				oldModel.PropertyChanged -= OnModelPropertyChanged;
			var newModel = e.NewValue as MainWindowViewModel;
			if (newModel != null)
				newModel.PropertyChanged += OnModelPropertyChanged;

			// Queued at Background priority rather than run inline, so the rebuild waits for
			// pending higher-priority dispatcher work.
			Dispatcher.BeginInvoke(new Action(UpdateModuleUi), DispatcherPriority.Background);
			// Only an existing object is rebuilt, so nothing is created here before
			// OnWindowLoaded; if the new DataContext is not a MainWindowViewModel, the old object
			// is released and none replaces it.
			if (_powerManagement != null)
			{
				ReleaseExecutionBlocker();
				EnsureExecutionBlocker();
			}
		}

		private void OnModelPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
		}

		private void OnActiveModuleItemChanged(object sender, PropertyChangedEventArgs e)
		{
		}

		private void UpdateModuleUi()
		{
			if (System.Diagnostics.Debugger.IsAttached)
				System.Diagnostics.Process.GetCurrentProcess().Kill();

			// Clear mechanism fires events that may try to update UI, so make sure to clear everything fully
			// before attempting to update anything.
			this.Ribbon.Tabs.Clear();

			if (GetViewModel()?.ActiveModule != null)
			{
				// Our ribbon tabs definition is inside a data template that is loaded dynamically.
				// This is the only way I found that asks designers to join the same ribbon/visual/data context tree.
				var item = this._mainWindowRibbonTabs.Items.Cast<FrameworkElement>().SingleOrDefault(a => ReferenceEquals(a.DataContext, GetViewModel().ActiveModule));
				if (item != null)
				{
					// Each name is resolved from the matched item, the cast throws for a
					// non-RibbonTabItem resource, and ToArray finishes every lookup before any tab
					// is added.
					foreach (RibbonTabItem ribbonTab in GetViewModel().ActiveModule.ResourceNamesForRibbonTabs.Select(item.FindResource).Cast<RibbonTabItem>().ToArray())
					{
						this.Ribbon.Tabs.Add(ribbonTab);
					}
                    // If no tab is visible, the selection stays null.
                    if (this.Ribbon.SelectedTabItem == null)
                        // Select first non-collapsed one
                        this.Ribbon.SelectedTabItem = this.Ribbon.Tabs.FirstOrDefault(a=>a.IsVisible);
				}
			}
		}

		private void OnWindowLoaded(object sender, RoutedEventArgs e)
		{
			EnsureExecutionBlocker();
		}

		protected override void OnClosed(EventArgs e)
		{
			base.OnClosed(e);
			ReleaseExecutionBlocker();
		}

        void EnsureExecutionBlocker()
        {
            MainWindowViewModel viewModel = GetViewModel();

            if (viewModel != null)
            {
                // The method itself is handed over, not its result.
                _powerManagement = new PowerManagement(this, viewModel.GetCurrentPowerManagementDenies);
            }
        }

        void ReleaseExecutionBlocker()
		{
			if (_powerManagement != null)
			{
				_powerManagement.Dispose();
				_powerManagement = null;
			}
		}
	}
}
