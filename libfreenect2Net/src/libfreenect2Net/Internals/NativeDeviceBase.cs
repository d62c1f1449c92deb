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
	public partial class NativeDeviceBase : IDisposable
	{
		/// <summary>
		/// The pointer to the native instance of interest
		/// </summary>
		private readonly unsafe libfreenect2.Freenect2Device* _instance;

		private bool _detached;
		private bool _disposed;

		/// <summary>
		///	Pointer to native instance
		/// </summary>
		protected unsafe libfreenect2.Freenect2Device* Instance
		{
			get
			{
				// Device wrappers that lose the race in the cast are detached, and this throw
				// stops them from being used.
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
					Module1.DeleteDevice(_instance);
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
		/// Only the disposing path runs the managed cleanup; finalization goes straight to the
		/// unmanaged release.
		/// </summary>
		[HandleProcessCorruptedStateExceptions]
		protected virtual void Dispose(bool disposing)
		{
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

		/// <summary>
		/// Create a new wrapper instance
		/// </summary>
		/// <param name="instance">The native instance to wrap</param>
		protected unsafe NativeDeviceBase(libfreenect2.Freenect2Device* instance)
		{
			// A null pointer is rejected; the Device cast filters null out before it gets here.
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
