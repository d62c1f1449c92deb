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
	public partial class NativeContextBase : IDisposable
	{
		/// <summary>
		/// The pointer to the native instance of interest
		/// </summary>
		private readonly unsafe libfreenect2.Freenect2* _instance;

		private bool _detached;
		private bool _disposed;

		/// <summary>
		/// The context wraps one native instance and rejects null.
		/// </summary>
		protected unsafe NativeContextBase(libfreenect2.Freenect2* instance)
		{
			if (instance == null)
			{
				throw new ArgumentNullException(nameof(instance));
			}

			_instance = instance;
			_detached = false;
			_disposed = false;
		}

		/// <summary>
		///	Pointer to native instance
		/// </summary>
		protected unsafe libfreenect2.Freenect2* Instance
		{
			get
			{
				// After Detach, every access to Instance throws InvalidOperationException.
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
					Module1.DeleteFreenect2(_instance);
				}

				_detached = true;
				_disposed = true;
			}
		}

		/// <summary>
		/// Tiny flag if resources have allready been released
		/// </summary>
		public bool IsDisposed => _disposed;

		[HandleProcessCorruptedStateExceptions]
		protected virtual void Dispose(bool disposing)
		{
			// The managed path runs only when called from Dispose, never from the finalizer.
			if (disposing)
			{
				DisposeManaged();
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
	}
}
