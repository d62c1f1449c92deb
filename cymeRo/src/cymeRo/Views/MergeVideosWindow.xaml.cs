namespace cymeRo.Views
{
    public sealed class MergeVideosWindow : System.Windows.Window, System.Windows.Markup.IComponentConnector
    {
        private Fluent.Button outputBrowseButton;

        private zensaNix.FileSelector outputFileSelector;

        private zensaNix.FileSelector inputFileSelector;

        private bool contentLoaded;

        public MergeVideosWindow()
        {
            this.InitializeComponent();
            this.DataContextChanged += new System.Windows.DependencyPropertyChangedEventHandler(this.OnDataContextChanged);
        }

        private cymeRo.ViewModel.MergeVideosViewModel GetViewModel()
        {
            return this.DataContext as cymeRo.ViewModel.MergeVideosViewModel;
        }

        private void OnDataContextChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            if (this.GetViewModel() != null)
            {
                this.GetViewModel().Close += new System.EventHandler(this.OnViewModelClose);
            }
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            base.OnClosing(e);
            if (this.GetViewModel() != null)
            {
                this.GetViewModel().Close -= new System.EventHandler(this.OnViewModelClose);
                e.Cancel = !this.GetViewModel().TryCancel();
                if (e.Cancel)
                {
                    this.GetViewModel().Close += new System.EventHandler(this.OnViewModelClose);
                }
            }
        }

        private void OnViewModelClose(object sender, System.EventArgs e)
        {
            this.Close();
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent()
        {
            if (this.contentLoaded)
            {
                return;
            }
            this.contentLoaded = true;
            System.Uri uri = new System.Uri(StringTable.Get(-852490091), System.UriKind.Relative);
            System.Windows.Application.LoadComponent(this, uri);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target)
        {
            int id = connectionId;
            switch (id)
            {
            default:
                break;
            case 1:
                this.outputBrowseButton = ((Fluent.Button)(target));
                this.outputBrowseButton.Click += new System.Windows.RoutedEventHandler(((object sender, System.Windows.RoutedEventArgs args) => {
                    this.outputFileSelector.Browse();
                }));
                return;
            case 2:
                this.outputFileSelector = ((zensaNix.FileSelector)(target));
                return;
            case 3:
                ((Fluent.Button)(target)).Click += new System.Windows.RoutedEventHandler(((object sender, System.Windows.RoutedEventArgs args) => {
                    this.inputFileSelector.Browse();
                }));
                return;
            case 4:
                this.inputFileSelector = ((zensaNix.FileSelector)(target));
                this.inputFileSelector.FileNameChanged += new System.EventHandler(((object sender, System.EventArgs args) => {
                    if (this.GetViewModel() != null)
                    {
                        this.GetViewModel().AddInputFiles(this.inputFileSelector.FileNames);
                    }
                }));
                return;
            }
            this.contentLoaded = true;
        }
    }
}
