namespace Views {
	using System.Windows;
	using cymeRo.Recorder.ViewModel;
	
	[Serializer(typeof(SlaveRecordersViewModel))]
	public sealed partial class SlaveRecordersWindow : Window {
		public SlaveRecordersWindow() {
			InitializeComponent();
			// The view model closes this window through the window manager (CloseView), not by an event of its own.
		}
	}
}
