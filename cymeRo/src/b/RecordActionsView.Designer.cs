namespace b {
	using System;
	using System.Diagnostics;
	using System.Windows;
	using System.Windows.Automation;
	using System.Windows.Controls;
	using System.Windows.Input;
	using System.Windows.Markup;
	using System.Windows.Media.Animation;
	using Fluent;
	using zensaNix;
	
	
	public sealed class RecordActionsView : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector {

		public static readonly DependencyProperty AutoCloseWindowOnPlayOrDeleteProperty = DependencyProperty.Register(StringLookup.cgg(89934923), typeof(bool), typeof(RecordActionsView), new PropertyMetadata(false));

		public static readonly DependencyProperty ShowToolbarProperty = DependencyProperty.Register(StringLookup.cgg(89934959), typeof(bool), typeof(RecordActionsView), new PropertyMetadata(true));

		private readonly DelegateCommand playCommand;

		private readonly DelegateCommand deleteCommand;

		private bool _contentLoaded;

		public RecordActionsView() {
			this.InitializeComponent();
			this.playCommand = new DelegateCommand(new Action(this.Play), new Func<bool>(this.CanPlay));
			this.deleteCommand = new DelegateCommand(new Action(this.Delete), new Func<bool>(this.CanDelete));
			this.DataContextChanged += new DependencyPropertyChangedEventHandler((sender, e) => {
				this.playCommand.InvalidateCanExecute();
				this.deleteCommand.InvalidateCanExecute();
			});
		}

		public bool AutoCloseWindowOnPlayOrDelete {
			get {
				return (bool)this.GetValue(AutoCloseWindowOnPlayOrDeleteProperty);
			}
			set {
				this.SetValue(AutoCloseWindowOnPlayOrDeleteProperty, value);
			}
		}

		public bool ShowToolbar {
			get {
				return (bool)this.GetValue(ShowToolbarProperty);
			}
			set {
				this.SetValue(ShowToolbarProperty, value);
			}
		}

		public ICommand PlayCommand {
			get {
				return this.playCommand;
			}
		}

		public ICommand DeleteCommand {
			get {
				return this.deleteCommand;
			}
		}

		private cymeRo.Records.ViewModel.RecordViewModel Record {
			get {
				return (cymeRo.Records.ViewModel.RecordViewModel)this.DataContext;
			}
		}

		private bool CanPlay() {
			if (this.Record == null) {
				return false;
			}
			return this.Record.PlayCommand.CanExecute(null);
		}

		private void Play() {
			if (this.CanPlay()) {
				this.CloseWindowIfNeeded();
				this.Record.PlayCommand.Execute(null);
			}
		}

		private bool CanDelete() {
			if (this.Record == null) {
				return false;
			}
			return this.Record.DeleteCommand.CanExecute(null);
		}

		private void Delete() {
			if (this.CanDelete()) {
				this.Record.DeleteCommand.Execute(null);
				if (!this.Record.FileExists()) {
					this.CloseWindowIfNeeded();
				}
			}
		}

		private void CloseWindowIfNeeded() {
			if (this.AutoCloseWindowOnPlayOrDelete) {
				Window window = Window.GetWindow(this);
				if (window != null) {
					window.Close();
				}
			}
		}

		[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
		[global::System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
		public void InitializeComponent() {
			if ((this._contentLoaded == true)) {
				return;
			}
			this._contentLoaded = true;
			System.Uri resourceLocater = new System.Uri(StringLookup.cgg(89934865), System.UriKind.Relative);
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
