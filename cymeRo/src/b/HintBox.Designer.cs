namespace b {
	using System;


	[System.Windows.Markup.ContentProperty("TextInlines")]
	public sealed class HintBox : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector {

		public static readonly System.Windows.DependencyProperty ImageSourceProperty = System.Windows.DependencyProperty.Register(StringLookup.cgg(89935781), typeof(System.Windows.Media.ImageSource), typeof(HintBox));

		internal System.Windows.Controls.TextBlock textBlock;

        private bool _contentLoaded;

		public HintBox() {
			this.InitializeComponent();
			this.MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler((sender, e) => {
				this.Visibility = System.Windows.Visibility.Collapsed;
			});
		}

		public System.Windows.Media.ImageSource ImageSource {
			get {
				return (System.Windows.Media.ImageSource)this.GetValue(ImageSourceProperty);
			}
			set {
				this.SetValue(ImageSourceProperty, value);
			}
		}

		[System.ComponentModel.DesignerSerializationVisibilityAttribute(System.ComponentModel.DesignerSerializationVisibility.Content)]
		public System.Windows.Documents.InlineCollection TextInlines {
			get {
				return this.textBlock.Inlines;
			}
		}

		[global::System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
		[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
		public void InitializeComponent() {
			if ((this._contentLoaded == true)) {
				return;
			}
			this._contentLoaded = true;
			System.Uri resourceLocater = new System.Uri(StringLookup.cgg(89935703), System.UriKind.Relative);
			System.Windows.Application.LoadComponent(this, resourceLocater);
		}

        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
		[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
		[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
		void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
			switch (connectionId)
			{
			case 1:
			this.textBlock = ((System.Windows.Controls.TextBlock)(target));
			return;
			}
			this._contentLoaded = true;
		}
	}
}
