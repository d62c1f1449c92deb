/*
 * Declares the Code Contracts contract class for ITask, which the ContractClassFor attribute links
 * to the interface. Its members only fill out the interface shape: property getters throw
 * NotImplementedException, and the methods and event accessors are empty.
 */
using System;
using System.Diagnostics.Contracts;

namespace cymeRo.Converter.Contracts
{
	/// <summary>
	/// Provides a contract definition for <see cref="ITask"/>.
	/// </summary>
	[ContractClassFor(typeof(ITask))]
	abstract class TaskContract : ITask
	{
		#region Properties

		public string InputFileName
		{
			get
			{
				throw new NotImplementedException();
			}
		}

		public string OutputFileName
		{
			get
			{
				throw new NotImplementedException();
			}
			// The setter is empty, so no condition is stated for assigning OutputFileName.
			set
			{
			}
		}

		public TaskStatus Status
		{
			get
			{
				throw new NotImplementedException();
			}
		}

		public string ErrorMessage
		{
			get
			{
				throw new NotImplementedException();
			}
		}

		public decimal Progress
		{
			get
			{
				throw new NotImplementedException();
			}
		}

		public TimeSpan Elapsed
		{
			get
			{
				throw new NotImplementedException();
			}
		}

		public TimeSpan RemainingEstimate
		{
			get
			{
				throw new NotImplementedException();
			}
		}

		#endregion

		#region Events

		/// <summary>
		/// Empty add and remove accessors satisfy the interface event without storing any handler.
		/// </summary>
		public event EventHandler StatusUpdated { add { } remove { } }

		#endregion

		#region Methods

		public void Start()
		{
		}

		public void Pause()
		{
		}

		public void Resume()
		{
		}

		public void Cancel()
		{
		}

		#endregion
	}
}
