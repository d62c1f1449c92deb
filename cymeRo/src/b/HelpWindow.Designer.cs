namespace b {
	using System;


	/// <summary>
	///HelpWindow
	///</summary>
	public sealed class HelpWindow : System.Windows.Window, System.Windows.Markup.IComponentConnector {

		internal System.Windows.Controls.DocumentViewer documentViewer;

        private bool _contentLoaded;

		public HelpWindow() {
			this.InitializeComponent();
		}

		private cymeRo.ViewModel.HelpDocumentViewModel ViewModel {
			get {
				return (cymeRo.ViewModel.HelpDocumentViewModel)this.DataContext;
			}
		}

		private void OnWindowLoaded(object sender, System.Windows.RoutedEventArgs e) {
			if (this.Owner != null) {
				double oldWidth = this.ActualWidth;
				double oldHeight = this.ActualHeight;
				this.Width = System.Math.Max(this.Width, this.Owner.ActualWidth * 0.65);
				this.Height = System.Math.Max(this.Height, this.Owner.ActualHeight * 0.8);
				this.Left -= 0.5 * (this.ActualWidth - oldWidth);
				this.Top -= 0.5 * (this.ActualHeight - oldHeight);
			}
			this.documentViewer.FitToWidth();
		}

		private void OnVisibleChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e) {
			if (this.IsVisible) {
				this.documentViewer.Focus();
			}
		}

		private void OnNavigateHyperlink(object sender, System.Windows.Navigation.RequestNavigateEventArgs e) {
			if (this.ViewModel != null) {
				this.ViewModel.NavigateFromHyperlink(e.Uri);
				e.Handled = true;
			}
		}

		[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
		[global::System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
		public void InitializeComponent() {
			if ((this._contentLoaded == true)) {
				return;
			}
			this._contentLoaded = true;
			System.Uri resourceLocater = new System.Uri(StringLookup.cgg(89943555), System.UriKind.Relative);
			System.Windows.Application.LoadComponent(this, resourceLocater);
		}

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
		[global::System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
		[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
		void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
			switch (connectionId)
			{
			case 1:
            ((HelpWindow)(target)).Loaded += new System.Windows.RoutedEventHandler(this.OnWindowLoaded);
            ((HelpWindow)(target)).IsVisibleChanged += new System.Windows.DependencyPropertyChangedEventHandler(this.OnVisibleChanged);
            return;
			case 2:
			this.documentViewer = ((System.Windows.Controls.DocumentViewer)(target));
            this.documentViewer.AddHandler(System.Windows.Documents.Hyperlink.RequestNavigateEvent, new System.Windows.Navigation.RequestNavigateEventHandler(this.OnNavigateHyperlink));
        return;
			}
			this._contentLoaded = true;
		}
	}
}
