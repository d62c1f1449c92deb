namespace Views {
	[Serializer(typeof(cymeRo.Recorder.ViewModel.DistributedRecordingResultsViewModel))]
	public sealed partial class DistributedRecordingResultsWindow : System.Windows.Window {

		public DistributedRecordingResultsWindow() {
			this.InitializeComponent();
		}

		#region View model

		private cymeRo.Recorder.ViewModel.DistributedRecordingResultsViewModel GetViewModel() {
			return (cymeRo.Recorder.ViewModel.DistributedRecordingResultsViewModel)this.DataContext;
		}
		#endregion

		protected override void OnClosing(System.ComponentModel.CancelEventArgs e) {
			if (this.GetViewModel() != null) {
				e.Cancel = !this.GetViewModel().TryCancel();
			}
			base.OnClosing(e);
		}
	}
}
