namespace b {
    using System;
    
    
    public sealed class HomePageView : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector {
        
        internal zensaNix.FileSelector fileSelector;
        
        private bool _contentLoaded;
        
        public HomePageView() {
            this.InitializeComponent();
        }
        
        private cymeRo.HomePage.ViewModel.HomePageViewModel ViewModel {
            get {
                return this.DataContext as cymeRo.HomePage.ViewModel.HomePageViewModel;
            }
        }
        
        private void OnViewDataContextChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e) {
            if (this.ViewModel != null) {
                this.ViewModel.ShowPairingWizard += new System.EventHandler<WizardRequestArgs>(this.OnShowPairingWizard);
                this.ViewModel.ShowMergeVideosWizard += new System.EventHandler<WizardRequestArgs>(this.OnShowMergeVideosWizard);
            }
        }
        
        private void OnShowPairingWizard(object sender, WizardRequestArgs e) {
            this.Dispatcher.BeginInvoke(new System.Action(() => {
                PairingWizardWindow window = new PairingWizardWindow();
                window.DataContext = e.eip();
                window.Owner = System.Windows.Window.GetWindow(this);
                window.ShowDialog();
                this.ViewModel.OnPairingFinished();
            }));
        }
        
        private void OnShowMergeVideosWizard(object sender, WizardRequestArgs e) {
            this.Dispatcher.BeginInvoke(new System.Action(() => {
                MergeVideosWindow window = new MergeVideosWindow();
                window.DataContext = e.eip();
                window.Owner = System.Windows.Window.GetWindow(this);
                window.ShowDialog();
            }));
        }
        
        private void OnBrowseButtonClick(object sender, System.Windows.RoutedEventArgs e) {
            this.fileSelector.Browse();
        }
        
        private void OnRemoveRecentRecord(object sender, System.Windows.Input.ExecutedRoutedEventArgs e) {
            cymeRo.Records.ViewModel.RecordViewModel record = e.Parameter as cymeRo.Records.ViewModel.RecordViewModel;
            if (this.ViewModel != null && record != null) {
                this.ViewModel.RemoveRecentRecord(record);
            }
            e.Handled = true;
        }
        
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public void InitializeComponent() {
            if ((this._contentLoaded == true)) {
                return;
            }
            this._contentLoaded = true;
            System.Uri resourceLocater = new System.Uri(StringLookup.cgg(89924191), System.UriKind.Relative);
            System.Windows.Application.LoadComponent(this, resourceLocater);
        }
        
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
            switch (connectionId)
            {
            case 1:
            this.DataContextChanged += new System.Windows.DependencyPropertyChangedEventHandler(this.OnViewDataContextChanged);
            return;
            case 2:
            ((Fluent.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OnBrowseButtonClick);
            return;
            case 3:
            this.fileSelector = ((zensaNix.FileSelector)(target));
            return;
            case 4:
            ((System.Windows.Input.CommandBinding)(target)).Executed += new System.Windows.Input.ExecutedRoutedEventHandler(this.OnRemoveRecentRecord);
            return;
            }
            this._contentLoaded = true;
        }
        
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        internal System.Delegate CreateHandler(System.Type delegateType, string handler) {
            return System.Delegate.CreateDelegate(delegateType, this, handler);
        }
    }
}
