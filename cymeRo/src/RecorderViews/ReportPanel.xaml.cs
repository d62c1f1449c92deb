namespace RecorderViews
{
    /// <summary>
    /// Interaction logic for ReportPanel.xaml
    /// </summary>
    public sealed partial class ReportPanel
    {
        public ReportPanel()
        {
            // Has no code-behind logic; the panel is defined in XAML.
            InitializeComponent();
        }
    }
}
