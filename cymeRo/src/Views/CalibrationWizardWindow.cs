namespace Views {
	[Serializer(typeof(cymeRo.Recorder.ViewModel.CalibrationWizardViewModel))]
	public sealed class CalibrationWizardWindow : System.Windows.Window, System.Windows.Markup.IComponentConnector {


		private bool contentLoaded;


		public CalibrationWizardWindow() {
			this.InitializeComponent();
		}

		private cymeRo.Recorder.ViewModel.CalibrationWizardViewModel GetViewModel() {
			return this.DataContext as cymeRo.Recorder.ViewModel.CalibrationWizardViewModel;
		}

		private void OnLoaded(object sender, System.Windows.RoutedEventArgs e) {
			if (this.GetViewModel() != null) {
				this.GetViewModel().Run();
			}
		}

		private void OnDataContextChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e) {
			if (e.OldValue is cymeRo.Recorder.ViewModel.CalibrationWizardViewModel oldViewModel) {
				oldViewModel.Cancel -= this.OnCancel;
			}

			if (e.NewValue is cymeRo.Recorder.ViewModel.CalibrationWizardViewModel newViewModel) {
				newViewModel.Cancel += this.OnCancel;
			}
		}

		private void OnCancel(object sender, System.EventArgs e) {
			this.Close();
		}


		/// <summary>
		/// InitializeComponent
		/// </summary>
		[System.Diagnostics.DebuggerNonUserCode()]
		[System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
		public void InitializeComponent() {
			if (this.contentLoaded) {
				return;
			}
			this.contentLoaded = true;

			// The window's XAML (CalibrationWizardWindow.xaml, a window with no content) connects only the two
			// handlers of its element 1; it is found by a hidden resource path, so they are connected here instead.
			((System.Windows.Markup.IComponentConnector)this).Connect(1, this);
		}

		[System.Diagnostics.DebuggerNonUserCode()]
		[System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
		[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
		void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
			if (connectionId == 1) {
				((CalibrationWizardWindow)(target)).Loaded += this.OnLoaded;
				((CalibrationWizardWindow)(target)).DataContextChanged += this.OnDataContextChanged;
				return;
			}
			this.contentLoaded = true;
		}
	}
}
