namespace RecorderViews
{
    /// <summary>
    /// Interaction logic for HandlerHostWindow.xaml
    /// </summary>
    public sealed partial class HandlerHostWindow
    {
        public HandlerHostWindow()
        {
            // Has no code-behind logic; the window is defined in XAML.
            InitializeComponent();
        }
    }
}
