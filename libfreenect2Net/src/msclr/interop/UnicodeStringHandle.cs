using System;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security;

namespace msclr.interop
{
	/// <summary>
	/// This class takes a pointer to a PInvoke'able object and keeps it around until the
	/// context is exited
	/// </summary>
	internal class UnicodeStringHandle : context_node_base, IDisposable
	{
		private IntPtr _ip;

		/// <summary>
		/// The string is copied into unmanaged UTF-16 memory, and the caller's char pointer is set
		/// to it; the pointer stays valid only until Dispose.
		/// </summary>
		public unsafe UnicodeStringHandle(char** _to_object, string _from_object)
		{
			// Marshaling from a managed to native type

			IntPtr temporary = Marshal.StringToHGlobalUni(_from_object);

			_ip = temporary;

			// Set desination with raw pointer

			char** destination = _to_object;
			*destination = (char*)_ip.ToPointer();
		}

		private void DisposeManaged()
		{
			DisposeUnmanaged();
		}

		private void DisposeUnmanaged()
		{
			// The zero check skips freeing a pointer that was never allocated.
			if (_ip != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(_ip);
			}
		}

		/// <summary>
		/// Both branches free the string, since HGlobal memory must be released on either disposal
		/// path.
		/// </summary>
		[HandleProcessCorruptedStateExceptions]
		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)]bool managed)
		{
			if (managed)
			{
				DisposeUnmanaged();
			}
			else
			{
				DisposeUnmanaged();
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
