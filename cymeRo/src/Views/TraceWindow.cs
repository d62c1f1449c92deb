namespace Views {
	/// <summary>
	/// TraceWindow
	/// </summary>
	[Serializer(typeof(cymeRo.ViewModel.TraceWindowViewModel))]
	public sealed partial class TraceWindow : System.Windows.Window {

		#region Binding

		private cymeRo.ViewModel.TraceWindowViewModel GetViewModel() {
			return this.DataContext as cymeRo.ViewModel.TraceWindowViewModel;
		}

		protected override void OnClosed(System.EventArgs e) {
			if (this.GetViewModel() != null) {
				this.GetViewModel().Browse -= this.OnBrowse;
				this.GetViewModel().Close -= this.OnClose;
				this.GetViewModel().Dispose();
			}
			base.OnClosed(e);
		}

		private void OnBrowse(object sender, System.ComponentModel.CancelEventArgs e) {
			e.Cancel = !this.MessageFileSelector.Browse();
		}

		private void OnClose(object sender, System.EventArgs e) {
			this.Close();
		}

		private void OnTraceMessagesChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) {
			if (this.autoScroll) {
				this.ScrollToEnd();
			}
		}
		#endregion
		#region Dependency property: UseSelectedMessages

		public static readonly System.Windows.DependencyProperty UseSelectedMessagesProperty = System.Windows.DependencyProperty.Register(EncryptedResourceLoader.GetString(382302804), typeof(bool), typeof(TraceWindow), new System.Windows.PropertyMetadata(false, OnUseSelectedMessagesChanged));

		public bool UseSelectedMessages {
			get {
				return (bool)this.GetValue(UseSelectedMessagesProperty);
			}
			set {
				this.SetValue(UseSelectedMessagesProperty, value);
			}
		}

		private static void OnUseSelectedMessagesChanged(System.Windows.DependencyObject d, System.Windows.DependencyPropertyChangedEventArgs e) {
			((TraceWindow)(d)).UpdateUsedMessages();
		}

		private void UpdateUsedMessages() {
			this.UsedMessages = this.UseSelectedMessages ? System.Linq.Enumerable.Cast<string>(this.messagesListBox.SelectedItems) : null;
		}
		#endregion
		#region Dependency property: UsedMessages

		private static readonly System.Windows.DependencyPropertyKey UsedMessagesPropertyKey = System.Windows.DependencyProperty.RegisterReadOnly(EncryptedResourceLoader.GetString(382302842), typeof(System.Collections.Generic.IEnumerable<string>), typeof(TraceWindow), new System.Windows.PropertyMetadata(null));

		public static readonly System.Windows.DependencyProperty UsedMessagesProperty = UsedMessagesPropertyKey.DependencyProperty;

		public System.Collections.Generic.IEnumerable<string> UsedMessages {
			get {
				return (System.Collections.Generic.IEnumerable<string>)this.GetValue(UsedMessagesProperty);
			}
			private set {
				this.SetValue(UsedMessagesPropertyKey, value);
			}
		}
		#endregion


		private bool autoScroll = true;
		private System.Windows.Controls.ScrollViewer messagesScrollViewer;

		public TraceWindow() {
			this.InitializeComponent();
			this.DataContextChanged += this.OnDataContextChanged;
			this.Loaded += this.OnLoaded;
		}

		#region Scoll to end

		private void OnLoaded(object sender, System.Windows.RoutedEventArgs e) {
			this.messagesScrollViewer = System.Linq.Enumerable.FirstOrDefault(zensaNix.ControlHelper.EnumerateVisualDescendants<System.Windows.Controls.ScrollViewer>(this.messagesListBox));
			if (this.messagesScrollViewer != null) {
				this.messagesScrollViewer.ScrollChanged += this.OnScrollChanged;
			}
		}

		private void OnDataContextChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e) {
			if (e.OldValue is cymeRo.ViewModel.TraceWindowViewModel oldViewModel) {
				oldViewModel.Browse -= this.OnBrowse;
				oldViewModel.Close -= this.OnClose;
				oldViewModel.TraceMessages.CollectionChanged -= this.OnTraceMessagesChanged;
			}

			if (e.NewValue is cymeRo.ViewModel.TraceWindowViewModel newViewModel) {
				newViewModel.Browse += this.OnBrowse;
				newViewModel.Close += this.OnClose;
				newViewModel.TraceMessages.CollectionChanged += this.OnTraceMessagesChanged;

				this.ScrollToEnd();
			}
		}

		private void OnScrollChanged(object sender, System.Windows.Controls.ScrollChangedEventArgs e) {
			this.autoScroll = this.messagesScrollViewer.VerticalOffset + this.messagesScrollViewer.ViewportHeight >= this.messagesScrollViewer.ExtentHeight;
		}

		private void ScrollToEnd() {
			System.Windows.Controls.ScrollViewer scrollViewer = System.Linq.Enumerable.FirstOrDefault(zensaNix.ControlHelper.EnumerateVisualDescendants<System.Windows.Controls.ScrollViewer>(this.messagesListBox));
			if (scrollViewer != null) {
				scrollViewer.ScrollToBottom();
			}
		}
		#endregion


		// The window's parts (MessageFileSelector, selectedMessagesRadioButton, messagesListBox) are
		// named in TraceWindow.xaml.
		private void OnMessagesSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) {
			bool hasSelection = this.messagesListBox.SelectedItems.Count > 0;

			this.UseSelectedMessages = hasSelection;
			this.UpdateUsedMessages();
			this.selectedMessagesRadioButton.IsEnabled = hasSelection;
			this.autoScroll = !hasSelection;
		}
	}
}
