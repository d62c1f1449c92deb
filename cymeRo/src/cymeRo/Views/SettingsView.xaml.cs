namespace cymeRo.Views
{
    public sealed class SettingsView : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector
    {
        private System.Windows.Controls.Expander expander;

        internal System.Windows.Controls.Label firstLabel;

        internal System.Windows.Controls.Label secondLabel;

        internal System.Windows.Controls.Label thirdLabel;

        private bool contentLoaded;

        public SettingsView()
        {
            this.InitializeComponent();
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
            System.Uri uri = new System.Uri(StringTable.Get(-852481761), System.UriKind.Relative);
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
                this.expander = ((System.Windows.Controls.Expander)(target));
                return;
            case 2:
                this.firstLabel = ((System.Windows.Controls.Label)(target));
                return;
            case 3:
                this.secondLabel = ((System.Windows.Controls.Label)(target));
                return;
            case 4:
                this.thirdLabel = ((System.Windows.Controls.Label)(target));
                return;
            }
            this.contentLoaded = true;
        }
    }
}
