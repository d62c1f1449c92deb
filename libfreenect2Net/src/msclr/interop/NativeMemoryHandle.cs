using System;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace msclr.interop
{
	/// <summary>
	///	This class takes a pointer to a PInvoke'able object and keeps it around until the context is exited
	/// </summary>
	internal class NativeMemoryHandle : context_node_base, IDisposable
	{
		/// <summary>
		/// The native buffer is owned by this handle and freed when it is disposed.
		/// </summary>
		private unsafe sbyte* _ptr;

		private void DisposeManaged()
		{
			this.DisposeUnmanaged();
		}

		private unsafe void DisposeUnmanaged()
		{
			Module1.adf(this._ptr);
		}

		/// <summary>
		/// Both branches free the native buffer, since unmanaged memory must be released whether
		/// the handle is disposed or finalized.
		/// </summary>
		[HandleProcessCorruptedStateExceptions]
		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)]bool disposing)
		{
			if (disposing)
			{
				this.DisposeUnmanaged();
			}
			else
			{
				this.DisposeUnmanaged();
			}
		}

		/// <summary>
		/// Cleans up unmanaged resources held by the context
		/// </summary>
		public void Dispose()
		{
			this.Dispose(true);
			// Finalization is skipped because the buffer has already been freed.
			GC.SuppressFinalize(this);
		}
	}
}
