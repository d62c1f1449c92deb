namespace b {
	using System;
	
	
	public sealed class PlayView : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector {
		
		internal PlayView childView;
		
		private bool _contentLoaded;
		
		public PlayView() {
			this.InitializeComponent();
		}
		
		[global::System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
		[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
		public void InitializeComponent() {
			if ((this._contentLoaded == true)) {
				return;
			}
			this._contentLoaded = true;
			System.Uri resourceLocater = new System.Uri(StringLookup.cgg(89935576), System.UriKind.Relative);
			System.Windows.Application.LoadComponent(this, resourceLocater);
		}
		
		[global::System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
		[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
		[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
		void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
			switch (connectionId)
			{
			case 1:
			this.childView = ((PlayView)(target));
			return;
			}
			this._contentLoaded = true;
		}
	}
}
