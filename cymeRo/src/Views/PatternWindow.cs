namespace Views {
	[Serializer(typeof(cymeRo.CameraCalibration.ViewModel.PatternViewModel))]
	public sealed class PatternWindow : System.Windows.Window, System.Windows.Markup.IComponentConnector {

		private bool contentLoaded;

		#region Control Auto-Hide

		private System.Windows.Controls.TextBlock hintTextBlock;
		private readonly System.Windows.Threading.DispatcherTimer hideTimer = new System.Windows.Threading.DispatcherTimer {
			Interval = System.TimeSpan.FromSeconds(5),
			IsEnabled = false,
		};
		#endregion


		public PatternWindow() {
			this.InitializeComponent();
			this.hideTimer.Tick += this.OnHideTimerTick;
			this.Loaded += this.OnLoaded;
		}

		private void OnLoaded(object sender, System.Windows.RoutedEventArgs e) {
			this.HideHint();
			this.EnableHintAfterDelay(System.TimeSpan.FromSeconds(5));
		}

		// Close window on click or key press
		protected override void OnMouseDown(System.Windows.Input.MouseButtonEventArgs e) {
			base.OnMouseDown(e);
			this.Close();
		}

		protected override void OnKeyDown(System.Windows.Input.KeyEventArgs e) {
			base.OnKeyDown(e);
			this.Close();
		}

		protected override void OnMouseMove(System.Windows.Input.MouseEventArgs e) {
			base.OnMouseMove(e);

			// Once the hint has been enabled, moving the mouse shows the hint and the cursor again
			if (this.hintTextBlock.IsEnabled) {
				this.hintTextBlock.Visibility = System.Windows.Visibility.Visible;
				this.Cursor = System.Windows.Input.Cursors.Arrow;

				// Restart hide timer
				this.hideTimer.Stop();
				this.hideTimer.Start();
			}
		}

		/// <summary>
		/// Time since last mouse move increased past the timeout; hide hint and mouse again
		/// </summary>
		private void OnHideTimerTick(object sender, System.EventArgs e) {
			this.hideTimer.Stop();
			this.HideHint();
		}

		/// <summary>
		/// Activate after a delay
		/// </summary>
		private async void EnableHintAfterDelay(System.TimeSpan delay) {
			await System.Threading.Tasks.Task.Delay(delay);

			this.hintTextBlock.IsEnabled = true;
		}

		/// <summary>
		/// Hide the hint text and the mouse cursor
		/// </summary>
		private void HideHint() {
			this.hintTextBlock.Visibility = System.Windows.Visibility.Collapsed;
			this.Cursor = System.Windows.Input.Cursors.None;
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

			// The window's XAML (loaded by a hidden resource path) is not in the first commit, so its content is built
			// here: a full-screen white window with the marker grid EllipseDetector detects and, over it, the hint
			// text block (element 1), which OnLoaded enables after a delay.
			this.WindowStyle = System.Windows.WindowStyle.None;
			this.ResizeMode = System.Windows.ResizeMode.NoResize;
			this.WindowState = System.Windows.WindowState.Maximized;
			this.Background = System.Windows.Media.Brushes.White;
			var hint = new System.Windows.Controls.TextBlock {
				Text = "Click or press a key to close",
				FontSize = 24,
				Padding = new System.Windows.Thickness(8),
				Background = System.Windows.Media.Brushes.White,
				HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
				VerticalAlignment = System.Windows.VerticalAlignment.Bottom,
				IsEnabled = false,
			};
			var content = new System.Windows.Controls.Grid();
			content.Children.Add(new DotGridElement());
			content.Children.Add(hint);
			this.Content = content;
			((System.Windows.Markup.IComponentConnector)this).Connect(1, hint);
		}

		[System.Diagnostics.DebuggerNonUserCode()]
		[System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
		[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
		void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
			if (connectionId == 1) {
				this.hintTextBlock = ((System.Windows.Controls.TextBlock)(target));
				return;
			}
			this.contentLoaded = true;
		}
	}
}
