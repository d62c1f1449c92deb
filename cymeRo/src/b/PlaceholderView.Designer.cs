namespace b {
	using System;
	
	
	public sealed class PlaceholderView : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector {

		private bool _contentLoaded;

		public PlaceholderView() {
			this.InitializeComponent();
		}

		[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
		[global::System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
		public void InitializeComponent() {
			if ((this._contentLoaded == true)) {
				return;
			}
			this._contentLoaded = true;
			System.Uri resourceLocater = new System.Uri(StringLookup.cgg(89935634), System.UriKind.Relative);
			System.Windows.Application.LoadComponent(this, resourceLocater);
		}
		
		[global::System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
		[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
		[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
		void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
			this._contentLoaded = true;
		}
	}
}
