namespace Views {
	[Serializer(typeof(cymeRo.Recorder.ViewModel.DistributedRecordingResultsViewModel))]
	public sealed class DistributedRecordingResultsWindow : System.Windows.Window, System.Windows.Markup.IComponentConnector {


		private bool contentLoaded;

		public DistributedRecordingResultsWindow() {
			this.InitializeComponent();
		}

		#region View model

		private cymeRo.Recorder.ViewModel.DistributedRecordingResultsViewModel GetViewModel() {
			return (cymeRo.Recorder.ViewModel.DistributedRecordingResultsViewModel)this.DataContext;
		}
		#endregion

		protected override void OnClosing(System.ComponentModel.CancelEventArgs e) {
			if (this.GetViewModel() != null) {
				e.Cancel = !this.GetViewModel().TryCancel();
			}
			base.OnClosing(e);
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

			System.Uri resourceLocator = new System.Uri(EncryptedResourceLoader.GetString(382272477), System.UriKind.Relative);
			System.Windows.Application.LoadComponent(this, resourceLocator);
		}

		#region Debugger support

		[System.Diagnostics.DebuggerNonUserCode()]
		[System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
		internal System.Delegate CreateHandlerDelegate(System.Type delegateType, string handler) {
			return System.Delegate.CreateDelegate(delegateType, this, handler);
		}
		#endregion
		#region IComponentConnector.Connect

		[System.Diagnostics.DebuggerNonUserCode()]
		[System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
		[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
		void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
			this.contentLoaded = true;
		}
		#endregion
	}
}
