namespace Views {
	using System.Windows;
	using cymeRo.Recorder.ViewModel;
	
	[Serializer(typeof(SlaveRecordersViewModel))]
	public sealed partial class SlaveRecordersWindow : Window {
		public SlaveRecordersWindow() {
			InitializeComponent();

			// Moves the RequestClose subscription to the new view model, so a replaced one can no
			// longer close this window.
			this.DataContextChanged+=(o,e)=> {
				if((e.OldValue as SlaveRecordersViewModel)!=null) {
					((SlaveRecordersViewModel)e.OldValue).RequestClose -= this.OnRequestClose;
				}
				if((this.DataContext as SlaveRecordersViewModel)!=null) {
					((SlaveRecordersViewModel)this.DataContext).RequestClose += this.OnRequestClose;
				}
			};
		}

		private void OnRequestClose(object sender,System.EventArgs e) {
			this.Close();
		}
	}
}
