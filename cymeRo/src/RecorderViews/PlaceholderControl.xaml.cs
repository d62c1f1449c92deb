namespace RecorderViews
{
    /// <summary>
    /// Interaction logic for PlaceholderControl.xaml
    /// </summary>
    public sealed partial class PlaceholderControl
    {
        public PlaceholderControl()
        {
            // Has no code-behind logic; the control is defined in XAML.
            InitializeComponent();
        }
    }
}
