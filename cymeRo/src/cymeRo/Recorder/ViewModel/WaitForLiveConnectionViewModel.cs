/*
 * View model for a waiting view whose only command, CancelCommand, first runs the supplied
 * stop-advertising action and then closes the view through ViewModelHelper.
 */
using System;
using System.Windows.Input;
using zensaNix;
using cymeRo.ViewModel;

namespace cymeRo.Recorder.ViewModel
{
	internal sealed class WaitForLiveConnectionViewModel : ViewModelBase
	{
		private RecordStageViewModel record;
		private readonly DelegateCommand cancelCommand;

		public WaitForLiveConnectionViewModel(RecordStageViewModel record, Action stopAdvertisingAction)
		{
			this.Record = record;

			cancelCommand = new DelegateCommand(() =>
			{
				// The stop action runs before the close, so it still executes while the view is
				// open.
				stopAdvertisingAction();
				ViewModelHelper.CloseView(this);
			});
		}

		public RecordStageViewModel Record
		{
			get { return record; }
			private set { record = value; }
		}
		public ICommand CancelCommand
		{
			get { return cancelCommand; }
		}
	}
}
