using System;

namespace cymeRo.Base.Helpers
{
	/// <summary>
	/// Stores a pair consisting of status and corresponding error message and raises <see cref="Changed"/> event when the pair is modified.
	/// </summary>
	/// <remarks>
	/// This class ensures atomic access and modification of the pair.
	/// </remarks>
	/// <typeparam name="T">An enumeration type for status values.</typeparam>
	public class StatusAndErrorMessagePair<T> where T : struct
	{
		private readonly object syncObj = new object();
		private readonly object owner;
		private readonly T errorStatusValue;

		private T status;
		private string errorMessage;
		private string warning;

		/// <summary>
		/// A public delegate field rather than an event, so any holder can replace or invoke it.
		/// </summary>
		public EventHandler Changed;

		public StatusAndErrorMessagePair(object owner, T errorStatusValue)
		{
			this.owner = owner;
			this.errorStatusValue = errorStatusValue;
		}

		public T Status { get { lock (syncObj) return status; } }
		public string ErrorMessage { get { lock (syncObj) return errorMessage; } }

		public void SetError(Exception exc)
		{
			lock (syncObj)
			{
				errorMessage = exc.Message;
				status = errorStatusValue;
			}
			// Raised outside the lock so handlers can read the pair without deadlock. SetError
			// raises the event even if nothing changed.
			RaiseChanged();
		}

		public void SetError(string message)
		{
			lock (syncObj)
			{
				errorMessage = message;
				status = errorStatusValue;
			}
			RaiseChanged();
		}

		public void SetNonErrorStatus(T status)
		{
			lock (syncObj)
			{
				// Setting the same status again is a no-op. Moving to a new non-error status
				// replaces the message with the current warning.
				if (this.status.Equals(status))
					return;
				this.status = status;
				errorMessage = warning;
			}
			RaiseChanged();
		}

		public void ClearWarning()
		{
			bool raiseChanged = false;
			lock (syncObj)
			{
				warning = null;
				// In the error state the error message is kept, and the warning is only stored.
				if (!this.status.Equals(errorStatusValue) && errorMessage != null)
				{
					errorMessage = null;
					raiseChanged = true;
				}
			}
			if (raiseChanged)
				RaiseChanged();
		}

		public void SetWarning(string warning)
		{
			bool raiseChanged = false;
			lock (syncObj)
			{
				this.warning = warning;
				// The warning is shown at once unless the status is the error status. It is also
				// stored for the next SetNonErrorStatus.
				if (!this.status.Equals(errorStatusValue) && errorMessage != warning)
				{
					errorMessage = warning;
					raiseChanged = true;
				}
			}
			if (raiseChanged)
				RaiseChanged();
		}

		private void RaiseChanged()
		{
			EventHandler handler = Changed;
			if (handler != null) handler(owner, EventArgs.Empty);
		}
	}
}
