namespace Views {
	using Fluent;
	using cymeRo.ViewModel;
	using zensaNix;
	using System;
	using System.ComponentModel;
	using System.Diagnostics;
	using System.Linq;
	using System.Windows;
	using System.Windows.Input;

	public sealed partial class MainWindow : RibbonWindow {
		private Point dragBegPos;
		private RibbonTabControl ribbonTabControl;
		private PowerManagement powerManagement;

		private static readonly DependencyPropertyKey RibbonAwareContentMarginPropertyKey = DependencyProperty.RegisterReadOnly(
			"RibbonAwareContentMargin",
			typeof(Thickness),
			typeof(MainWindow),
			new PropertyMetadata(new Thickness(0))
		);

		public static readonly DependencyProperty RibbonAwareContentMarginProperty = RibbonAwareContentMarginPropertyKey.DependencyProperty;

		public MainWindow() {
			this.InitializeComponent();
			this.DataContextChanged += (o, e) => {
				if((e.OldValue is MainWindowViewModel)) {
					((MainWindowViewModel)e.OldValue).PropertyChanged -= this.ViewModel_PropertyChanged;
				}
				if((e.NewValue is MainWindowViewModel)) {
					((MainWindowViewModel)e.NewValue).PropertyChanged += this.ViewModel_PropertyChanged;
				}

				// we need to delay the following actions so WPF can properly refresh the control states
				this.Dispatcher.BeginInvoke(new Action(() => {
					if(Debugger.IsAttached) {
						Process.GetCurrentProcess().Kill();
					}
					this.ribbon.Tabs.Clear();
					if((this.ViewModel != null) && (this.ViewModel.ActiveModule != null)) {
						var activeModuleView  = this.tabControl.Items.Cast<FrameworkElement>().SingleOrDefault(ci=>ReferenceEquals(ci.DataContext, this.ViewModel.ActiveModule));
						if(activeModuleView!=null) {
							// cannot just set the ribbon tab control's content to the view obtained from ribbon tab item's content,
							// since a visual may have only one parent.
							// we take all items at once to ensure the ribbon template gets only constructed once.
							var tabItems = this.ViewModel.ActiveModule.ResourceNamesForRibbonTabs.Select(p => activeModuleView.FindResource(p)).Cast<RibbonTabItem>();

							// for some reason, duplication tab control cause problems with the ribbon selection state,
							// at least if both tab controls have selected items. this is a workaround to give the ribbon control the ability
							// to select a tab item by itself.
							foreach(var item in tabItems.ToArray()) {
								this.ribbon.Tabs.Add(item);
							}
							if(this.ribbon.SelectedTabItem==null) {
								this.ribbon.SelectedTabItem = this.ribbon.Tabs.FirstOrDefault(a=>a.IsVisible);
							}
						}
					}
				}), System.Windows.Threading.DispatcherPriority.Background);

				if (this.powerManagement != null) {
					this.RemovePowerManagement();
					this.SetPowerManagement();
				}
			};

			WindowSettingsManager.Attach(this, "mainWindow");
		}

		private MainWindowViewModel ViewModel { get { return (MainWindowViewModel)this.DataContext; } }

		private void window_Loaded(object sender, RoutedEventArgs e) {
			#if MEASURE_GUI_PERFORMANCE
			Log.Debug("GUI fully loaded ({0:f3} seconds after process creation).", (DateTime.Now - System.Diagnostics.Process.GetCurrentProcess().StartTime).TotalSeconds);
			#endif
			this.SetPowerManagement();
		}


		protected override void OnClosing(CancelEventArgs e) {
			base.OnClosing(e);
			if(!e.Cancel) {
				e.Cancel = !this.ViewModel.ConfirmClose();
			}
		}

		protected override void OnClosed(EventArgs e) {
			base.OnClosed(e);
			this.RemovePowerManagement();
		}

		protected override void OnDragEnter(DragEventArgs e) {
			this.dragBegPos = e.GetPosition(this);
			this.popup.HorizontalOffset = 0;
			this.popup.VerticalOffset = 0;
			e.Effects = this.ViewModel.OnDragEnter(e.Data) ? DragDropEffects.Copy : DragDropEffects.None;
			e.Handled = true;

			base.OnDragEnter(e);
		}

		protected override void OnDragOver(DragEventArgs e) {
			e.Effects = this.ViewModel.OnDragOver(e.Data) ? DragDropEffects.Copy : DragDropEffects.None;
			e.Handled = true;

			// workaround for popup only being positioned after one move operation
			if(this.popup.IsOpen) {
				Point dragPos = e.GetPosition(this);
				this.popup.HorizontalOffset = dragPos.X - this.dragBegPos.X;
				this.popup.VerticalOffset = dragPos.Y - this.dragBegPos.Y;
			}

			base.OnDragOver(e);
		}

		protected override void OnDrop(DragEventArgs e) {
			e.Handled = this.ViewModel.OnDrop(e.Data);

			base.OnDrop(e);
		}

		protected override void OnDragLeave(DragEventArgs e) {
			e.Handled = this.ViewModel.OnDragLeave(e.Data);

			base.OnDragLeave(e);
		}

		protected override void OnKeyDown(KeyEventArgs e) {
			base.OnKeyDown(e);
			if(e.Handled) {
				return;
			}

			switch(e.Key) {
				case Key.F5:
					if(Keyboard.Modifiers == ModifierKeys.None) {
						e.Handled=this.ToggleRecordingCommand();
						
					}
					break;
			}
		}

		private bool ToggleRecordingCommand() {
			if(this.ViewModel!=null) {
				return this.ViewModel.Recorder.ToggleStartStop();
			}
			return false;
		}

		private void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e) {
		}

		private void recorder_PropertyChanged(object sender, PropertyChangedEventArgs e) {
		}

		public Thickness RibbonAwareContentMargin {
			get { return (Thickness)this.GetValue(RibbonAwareContentMarginProperty); }
			private set { this.SetValue(RibbonAwareContentMarginPropertyKey, value); }
		}

		internal bool SelectTab(string ribbonID) {
			var tabToShow=this.ribbon.Tabs.FirstOrDefault(a=>Equals(a.Header, ribbonID));
			if(tabToShow!=null) {
				tabToShow.IsSelected=true;
				return true;
			}
			return false;
		}

		private void ConnectRibbonTabControl() {
			this.ribbonTabControl = (RibbonTabControl)this.ribbon.Template.FindName("PART_TabControl", this.ribbon);
			this.ribbon.IsMinimizedChanged += this.OnRibbonMinimizedStateChanged;
			ControlHelper.AddPropertyValueChangedHandler(this.ribbonTabControl, RibbonTabControl.IsDropDownOpenProperty, this.OnRibbonTabControlDropDownChanged);
		}

		private void OnRibbonMinimizedStateChanged(object _, DependencyPropertyChangedEventArgs __) {
			this.UpdateRibbonAwareContentMargin();
		}

		private void OnRibbonTabControlDropDownChanged(object _, EventArgs __) {
			this.UpdateRibbonAwareContentMargin();
		}

		// the content resides below the ribbon, this is not automatically reflected in the root visual layout behavior. we therefore need to update the margin of the content.
		// margin should only be set when the ribbon is minimized, otherwise the visual tabs in the ribbon are already below the tab which the overlapping menu part starts.
		// the ribbon also doesn't provide an event that can be used to determine when its visual state has been updated (specifically the height), which forces the awkward approach below.
		private void UpdateRibbonAwareContentMargin() {
			var margin = new Thickness(0);
			if(this.ribbon.IsMinimized&&this.ribbonTabControl.IsDropDownOpen) {
				margin.Top=92; // for some reason, 23 less than the actual height. also, popping behavior can't be controlled.
			}
			this.RibbonAwareContentMargin=margin;
		}

		private void SetPowerManagement() {
			var vm = this.ViewModel;
			if(vm!=null) {
				this.powerManagement=new PowerManagement(this,vm.GetCurrentPowerManagementDenies);
			}
		}

		private void RemovePowerManagement() {
			if (this.powerManagement != null) {
				this.powerManagement.Dispose();
				this.powerManagement = null;
			}
		}
	}
}
