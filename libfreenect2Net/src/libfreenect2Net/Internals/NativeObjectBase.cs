using System;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Security;
using libfreenect2;

namespace libfreenect2Net.Internals
{
	/// <summary>
	/// Provides a toolbase for CLR wrappers of native instances
	/// </summary>
	public partial class NativeObjectBase : IDisposable
	{
		/// <summary>
		/// The pointer to the native instance of interest
		/// </summary>
		private readonly unsafe libfreenect2.Frame* _instance;

		private bool _detached;
		private bool _disposed;

		/// <summary>
		///	Pointer to native instance
		/// </summary>
		protected unsafe libfreenect2.Frame* Instance
		{
			get
			{
				// A detached wrapper refuses all native access, which keeps a discarded duplicate
				// from touching the shared native object.
				if (_detached)
				{
					throw new InvalidOperationException("This wrapper is detached.");
				}

				return _instance;
			}
		}

		internal void Detach()
		{
			_detached = true;
		}

		#region Implementation of Dispose

		private void DisposeManaged()
		{
			DisposeUnmanaged();
		}

		/// <summary>
		/// As in NativeRegistrationBase: the native object is released once, and only by a wrapper
		/// that owns it, which is detached after.
		/// </summary>
		private unsafe void DisposeUnmanaged()
		{
			if (!_disposed)
			{
				if (!_detached && _instance != null)
				{
					Module1.DeleteFrame(_instance);
				}

				_detached = true;
				_disposed = true;
			}
		}

		/// <summary>
		/// Tiny flag if resources have allready been released
		/// </summary>
		public bool IsDisposed => _disposed;

		/// <summary>
		/// Both branches release the same native state whether the object is disposed or finalized.
		/// </summary>
		[HandleProcessCorruptedStateExceptions]
		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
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

		#endregion

		/// <summary>
		/// Create a new wrapper instance
		/// </summary>
		/// <param name="instance">The native instance to wrap</param>
		protected unsafe NativeObjectBase(libfreenect2.Frame* instance)
		{
			// A null pointer is rejected here, which is why the explicit casts return null before
			// they construct anything.
			if (instance == null)
			{
				throw new ArgumentNullException(nameof(instance));
			}

			_instance = instance;
			_detached = false;
			_disposed = false;
		}
	}
}
