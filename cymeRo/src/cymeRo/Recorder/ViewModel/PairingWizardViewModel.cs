using System;
using System.Threading.Tasks;
using System.Windows.Input;
using cytaRia;
using cymeRo.Base;
using cymeRo.Base.GyroSource;
using zensaNix;
using cymeRo.ViewModel;

namespace cymeRo.Recorder.ViewModel
{
	/// <summary>
	/// Runs a gyro provider's pairing procedure on a worker thread, as its progress view: the
	/// procedure sets Stage and Prompt. CancelCommand (run too when the window closes) tells the
	/// procedure to stop and raises Cancel, which closes the window. After a successful pairing
	/// Completed is raised, then Cancel.
	/// </summary>
	internal sealed class PairingWizardViewModel : ViewModelBase, IProgressView
	{
		private static readonly TraceWriter trace = new TraceWriter(typeof(PairingWizardViewModel));

		private readonly IGyroSourceProvider provider;
		private readonly Func<bool> tryRerunPairingWithAdminRightsFunc;
		private readonly DelegateCommand cancelCommand;
		private EventHandler<EventArgs> procedureCancel;
		private string stage;
		private string prompt;
		private bool started;
		private volatile bool canceled;

		public PairingWizardViewModel(IGyroSourceProvider provider, Func<bool> tryRerunPairingWithAdminRightsFunc)
		{
			this.provider = provider;
			this.tryRerunPairingWithAdminRightsFunc = tryRerunPairingWithAdminRightsFunc;
			this.cancelCommand = new DelegateCommand(this.OnCancel);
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

		public event EventHandler Completed;

		/// <summary>
		/// The procedure's cancel request, apart from the view's <see cref="Cancel"/>.
		/// </summary>
		event EventHandler<EventArgs> IProgressView.Cancel
		{
			add { this.procedureCancel += value; }
			remove { this.procedureCancel -= value; }
		}

		/// <summary>
		/// Starts the procedure once; the view calls this when it has loaded. The continuation runs
		/// on the caller's (UI) thread.
		/// </summary>
		public async void Run()
		{
			if (this.started)
				return;
			this.started = true;

			string resultDescription = null;
			bool paired;
			try
			{
				paired = await Task.Run(() => this.provider.RunPairing(this, this.tryRerunPairingWithAdminRightsFunc, out resultDescription));
			}
			catch (Exception ex)
			{
				trace.Warning(ex);
				paired = false;
				resultDescription = ex.Message;
			}

			if (paired)
			{
				this.Completed?.Invoke(this, EventArgs.Empty);
				this.Cancel?.Invoke(this, EventArgs.Empty);
			}
			else if (!this.canceled && resultDescription != null)
			{
				this.Prompt = resultDescription;
			}
		}

		/// <summary>
		/// The user agrees or not through the dialog service, on the UI thread.
		/// </summary>
		public bool Warn(string message, Uri link)
		{
			var result = true;
			ViewModelHelper.InvokeOnMainThread(() => result = ViewModelHelper.SafeAskConfirmation(this.Stage, message + Environment.NewLine + link));
			return result;
		}

		private void OnCancel()
		{
			if (this.canceled)
				return;
			this.canceled = true;
			this.procedureCancel?.Invoke(this, EventArgs.Empty);
			this.Cancel?.Invoke(this, EventArgs.Empty);
		}
	}
}
