namespace Views {
	public sealed class StaticContentPanel : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector {


		private bool contentLoaded;

		public StaticContentPanel() {
			this.InitializeComponent();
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

			System.Uri resourceLocator = new System.Uri(EncryptedResourceLoader.GetString(382328899), System.UriKind.Relative);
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
