/*
 * Applies values through a setter on its own background thread and keeps only the latest requested
 * one. SetValue stores the value and signals; the loop takes and clears it, calls the setter,
 * sleeps the interval, then waits for a new value or cancellation. Dispose signals cancellation
 * and joins the thread.
 */
using System;
using System.Threading;
using cytaRia;

namespace cymeRo.Base.VideoSource.Helpers
{
	/// <summary>
	/// An auxiliary class to set devices properties in a thread that is not the GUI thread.
	/// </summary>
	/// <typeparam name="T">A value type that should be set.</typeparam>
	public sealed class BackgroundChanger<T> : IDisposable where T : struct
	{
		private readonly object syncRoot = new object();
		private Thread thread;

		private readonly ManualResetEvent setSignal = new ManualResetEvent(false);
		private readonly ManualResetEvent cancelSignal = new ManualResetEvent(false);

		private readonly Action<T> setter;
		private readonly TimeSpan sleepInterval;
		private T? nextValueToBeSet;

		public BackgroundChanger(Action<T> setter, TimeSpan sleepInterval)
		{
			this.setter = setter;
			this.sleepInterval = sleepInterval;

			thread = new Thread(Loop) {IsBackground = true, Name = "Background Changer Thread"};
			thread.Start();
		}

		public void Dispose()
		{
			if (thread != null)
			{
				cancelSignal.Set();
				ThreadHelper.JoinOrAbort(thread, 100);
				thread = null;
			}
		}

		public void SetValue(T value)
		{
			lock (syncRoot)
			{
				nextValueToBeSet = value;
				setSignal.Set();
			}
		}

		private void Loop()
		{
			do
			{
				T? valueToBeSet;
				lock (syncRoot)
				{
					valueToBeSet = nextValueToBeSet;
					nextValueToBeSet = null;
					// Reset happens under the lock, so a SetValue arriving after the take signals
					// again and is not lost.
					setSignal.Reset();
				}

				if (valueToBeSet != null)
				{
					try
					{
						setter(valueToBeSet.Value);
					}
					catch (Exception)
					{
						lock (syncRoot)
						{
							// A failed value is retried only if no newer value arrived meanwhile.
							if (nextValueToBeSet == null)
							{
								nextValueToBeSet = valueToBeSet;
								setSignal.Set();
							}
						}
					}
					Thread.Sleep(sleepInterval);
				}

			} while (WaitHandle.WaitAny(new WaitHandle[] { cancelSignal, setSignal }) != 0);
		}
	}
}
