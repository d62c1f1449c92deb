using System;
using System.Threading.Tasks;
using System.Windows.Input;
using cytaRia;
using cymeRo.Base;
using zensaNix;
using cymeRo.ViewModel;

namespace cymeRo.Recorder.ViewModel
{
    /// <summary>
    /// Runs a gyro controller's calibration on a worker thread, as its progress view (as the
    /// pairing wizard runs a pairing): the calibration sets Stage and Prompt. CancelCommand tells
    /// it to stop. When it ends the controller's calibration is read again and Cancel closes the
    /// window; a failure leaves its description as the prompt.
    /// </summary>
    internal sealed class CalibrationWizardViewModel : ViewModelBase, IProgressView
    {
        private static readonly TraceWriter trace = new TraceWriter(typeof(CalibrationWizardViewModel));

        private readonly GyroDeviceViewModel device;
        private readonly DelegateCommand cancelCommand;
        private EventHandler<EventArgs> procedureCancel;
        private string stage;
        private string prompt;
        private bool started;

        public CalibrationWizardViewModel(GyroDeviceViewModel device)
        {
            this.device = device;
            this.cancelCommand = new DelegateCommand(() => this.procedureCancel?.Invoke(this, EventArgs.Empty));
        }

        public string Stage
        {
            get { return this.stage; }
            set { this.SetPropertyValue(value, ref this.stage); }
        }

        public string Prompt
        {
            get { return this.prompt; }
            set { this.SetPropertyValue(value, ref this.prompt); }
        }

        public ICommand CancelCommand => this.cancelCommand;

        /// <summary>
        /// Asks the view to close.
        /// </summary>
        public event EventHandler<EventArgs> Cancel;

        event EventHandler<EventArgs> IProgressView.Cancel
        {
            add { this.procedureCancel += value; }
            remove { this.procedureCancel -= value; }
        }

        /// <summary>
        /// Starts the calibration once; the view calls this when it has loaded.
        /// </summary>
        public async void Run()
        {
            if (this.started)
                return;
            this.started = true;

            bool calibrated;
            try
            {
                calibrated = await Task.Run(() => this.device.Source.RunCalibration(this));
            }
            catch (Exception ex)
            {
                trace.Warning(ex);
                calibrated = false;
                this.Prompt = ex.Message;
            }

            this.device.InvalidateCalibration();
            if (calibrated)
                this.Cancel?.Invoke(this, EventArgs.Empty);
        }

        public bool Warn(string message, Uri link)
        {
            var result = true;
            ViewModelHelper.InvokeOnMainThread(() => result = ViewModelHelper.SafeAskConfirmation(this.Stage, message + Environment.NewLine + link));
            return result;
        }
    }

    /// <summary>
    /// Asks the view to show the calibration wizard of a controller.
    /// </summary>
    internal sealed class CalibrationEventArgs : EventArgs
    {
        private readonly GyroDeviceViewModel device;

        public CalibrationEventArgs(GyroDeviceViewModel device)
        {
            this.device = device;
        }

        public CalibrationWizardViewModel CreateCalibrationWizardViewModel() => new CalibrationWizardViewModel(this.device);
    }
}
