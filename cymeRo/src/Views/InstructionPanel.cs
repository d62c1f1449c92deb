namespace Views {
	public sealed class InstructionPanel : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector {

		#region Dependency properties

		public static System.Windows.DependencyProperty InstructionTitleProperty = System.Windows.DependencyProperty.Register(EncryptedResourceLoader.GetString(382330408), typeof(string), typeof(InstructionPanel));
		public string InstructionTitle {
			get {
				return (string)this.GetValue(InstructionTitleProperty);
			}
			set {
				this.SetValue(InstructionTitleProperty, value);
			}
		}

		public static System.Windows.DependencyProperty InstructionTextProperty = System.Windows.DependencyProperty.Register(EncryptedResourceLoader.GetString(382330417), typeof(string), typeof(InstructionPanel));
		public string InstructionText {
			get {
				return (string)this.GetValue(InstructionTextProperty);
			}
			set {
				this.SetValue(InstructionTextProperty, value);
			}
		}

		public static System.Windows.DependencyProperty SideImageProperty = System.Windows.DependencyProperty.Register(EncryptedResourceLoader.GetString(382330459), typeof(System.Windows.Media.Imaging.BitmapSource), typeof(InstructionPanel));
		public System.Windows.Media.Imaging.BitmapSource SideImage {
			get {
				return (System.Windows.Media.Imaging.BitmapSource)this.GetValue(SideImageProperty);
			}
			set {
				this.SetValue(SideImageProperty, value);
			}
		}

		public static System.Windows.DependencyProperty TopImageProperty = System.Windows.DependencyProperty.Register(EncryptedResourceLoader.GetString(382330475), typeof(System.Windows.Media.Imaging.BitmapSource), typeof(InstructionPanel));
		public System.Windows.Media.Imaging.BitmapSource TopImage {
			get {
				return (System.Windows.Media.Imaging.BitmapSource)this.GetValue(TopImageProperty);
			}
			set {
				this.SetValue(TopImageProperty, value);
			}
		}

		public static System.Windows.DependencyProperty DisplayWithPatternXAngleProperty = System.Windows.DependencyProperty.Register(EncryptedResourceLoader.GetString(382330492), typeof(double), typeof(InstructionPanel), new System.Windows.PropertyMetadata(0.0));
		public double DisplayWithPatternXAngle {
			get {
				return (double)this.GetValue(DisplayWithPatternXAngleProperty);
			}
			set {
				this.SetValue(DisplayWithPatternXAngleProperty, value);
			}
		}

		public static System.Windows.DependencyProperty DisplayWithPatternYAngleProperty = System.Windows.DependencyProperty.Register(EncryptedResourceLoader.GetString(382329245), typeof(double), typeof(InstructionPanel), new System.Windows.PropertyMetadata(0.0));
		public double DisplayWithPatternYAngle {
			get {
				return (double)this.GetValue(DisplayWithPatternYAngleProperty);
			}
			set {
				this.SetValue(DisplayWithPatternYAngleProperty, value);
			}
		}

		public static System.Windows.DependencyProperty CameraViewScaleProperty = System.Windows.DependencyProperty.Register(EncryptedResourceLoader.GetString(382329278), typeof(double), typeof(InstructionPanel), new System.Windows.PropertyMetadata(1.0));
		public double CameraViewScale {
			get {
				return (double)this.GetValue(CameraViewScaleProperty);
			}
			set {
				this.SetValue(CameraViewScaleProperty, value);
			}
		}

		public static System.Windows.DependencyProperty CameraViewTranslateXProperty = System.Windows.DependencyProperty.Register(EncryptedResourceLoader.GetString(382329288), typeof(double), typeof(InstructionPanel), new System.Windows.PropertyMetadata(0.0));
		public double CameraViewTranslateX {
			get {
				return (double)this.GetValue(CameraViewTranslateXProperty);
			}
			set {
				this.SetValue(CameraViewTranslateXProperty, value);
			}
		}

		public static System.Windows.DependencyProperty CameraViewTranslateYProperty = System.Windows.DependencyProperty.Register(EncryptedResourceLoader.GetString(382329325), typeof(double), typeof(InstructionPanel), new System.Windows.PropertyMetadata(0.0));
		public double CameraViewTranslateY {
			get {
				return (double)this.GetValue(CameraViewTranslateYProperty);
			}
			set {
				this.SetValue(CameraViewTranslateYProperty, value);
			}
		}
		#endregion
		private bool contentLoaded;

		public InstructionPanel() {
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

			System.Uri resourceLocator = new System.Uri(EncryptedResourceLoader.GetString(382329330), System.UriKind.Relative);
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
