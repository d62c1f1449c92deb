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
	public class NativeRegistrationBase : IDisposable
	{
		/// <summary>
		/// The pointer to the native instance of interest
		/// </summary>
		private readonly unsafe libfreenect2.Registration* _instance;

		private bool _detached;
		private bool _disposed;

		/// <summary>
		/// Create a new wrapper instance
		/// </summary>
		/// <param name="instance">The native instance to wrap</param>
		protected unsafe NativeRegistrationBase(libfreenect2.Registration* instance)
		{
			if (instance == null)
			{
				throw new ArgumentNullException(nameof(instance));
			}

			_instance = instance;
			_detached = false;
			_disposed = false;
		}

		#region Implementation of Dispose

		private void DisposeManaged()
		{
			DisposeUnmanaged();
		}

		private unsafe void DisposeUnmanaged()
		{
			// The disposed flag makes repeated Dispose calls free the native registration only
			// once.
			if (!_disposed)
			{
				// A detached wrapper does not own the native object, so it must not delete it.
				if (!_detached)
				{
					libfreenect2.Registration* instance = _instance;
				
					// Object initializers do not call constructor leaving us with nullptr
					if (instance != null)
					{
						// The native object is torn down first and then its memory is deleted;
						// these two steps must not be reordered or skipped.
						Module1.aea(instance);

						Module1.delete(instance, 8ul);
					}

					// Marking the wrapper detached makes any later use of Instance throw instead
					// of using freed memory.
					_detached = true;
				}

				_disposed = true;
			}
		}

		/// <summary>
		///	Pointer to native instance
		/// </summary>
		protected unsafe libfreenect2.Registration* Instance
		{
			get
			{
				// Detached, or already-released, registrations throw here instead of handing out a
				// dangling pointer.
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

		/// <summary>
		/// Tiny flag if resources have allready been released
		/// </summary>
		public bool IsDisposed => _disposed;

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
	}
}
