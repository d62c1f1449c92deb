/*
 * Listens for calibration requests from whichever RecorderViewModel is the data context, and
 * answers each one by opening a modal calibration wizard owned by the enclosing window, with a
 * view model built from the event arguments.
 */
namespace Views {
	using cymeRo.Recorder.ViewModel;
	using System;
	using System.Windows;
	using System.Windows.Controls;
	
	public sealed partial class CalibrationHostControl : UserControl {
		public CalibrationHostControl() {
			InitializeComponent();
		}

		RecorderViewModel RecorderViewModel {
			get {
				return this.DataContext as RecorderViewModel;
			}
		}

		private void RecorderViewModel_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e) {
			// Unhooking the old view model before hooking the new one means only the current
			// context can open wizards.
			if(e.OldValue is RecorderViewModel) {
				((RecorderViewModel)e.OldValue).ShowCalibrationWizard -= this.RecorderViewModel_ShowCalibrationWizardCommand;
			}
			if(e.NewValue is RecorderViewModel) {
				((RecorderViewModel)e.NewValue).ShowCalibrationWizard += this.RecorderViewModel_ShowCalibrationWizardCommand;
			}
		}
		
		private void RecorderViewModel_ShowCalibrationWizardCommand(object sender, CalibrationEventArgs e) {
			// Queued on the dispatcher, so the raising code returns before ShowDialog blocks.
			this.Dispatcher.BeginInvoke(new Action(()=> {
				Window calibrationWizardWindow = new CalibrationWizardWindow() {
					Owner = Window.GetWindow(this),
					DataContext = e.CreateCalibrationWizardViewModel()
				};
				calibrationWizardWindow.ShowDialog();
			}));
		}
	}
}
