namespace RecorderViews
{
    /// <summary>
    /// Interaction logic for ItemListPanel.xaml
    /// </summary>
    public sealed partial class ItemListPanel
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ItemListPanel"/> class.
        /// </summary>
        public ItemListPanel()
        {
            // Has no code-behind logic; content comes from the XAML.
            this.InitializeComponent();
        }
    }
}
