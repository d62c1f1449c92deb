using System;
using System.Collections.Concurrent;
using System.Diagnostics.Contracts;
using System.Runtime.ExceptionServices;
using libfreenect2Net.Internals;

namespace libfreenect2Net
{
	/// <summary>
	///	Wrapped libfreenect2::Freenect2Device instance
	/// </summary>
	public class Device : NativeDeviceBase
	{
		/// <summary>
		///	Map holding wrapper type instance for each native type instance
		/// </summary>
		private static readonly ConcurrentDictionary<IntPtr, Device> _instanceWrapperMap = new ConcurrentDictionary<IntPtr, Device>();

		private unsafe FrameListenerAdapter* _colorListener;
		private unsafe FrameListenerAdapter* _depthListener;

		private unsafe Device(libfreenect2.Freenect2Device* instance)
			: base(instance)
		{
		}

		/// <summary>
		///	Create instance from native pointer
		/// </summary>
		/// <remarks>
		///	This function will produce a new instance object on first usage that will be shared when reuqesting the same instance later.
		///	This ensures that the current instance will not be subject to garbage collection while there is something referring back to it.
		/// </remarks>
		public static unsafe explicit operator Device(libfreenect2.Freenect2Device* instance)
		{
			// A null native device maps to a null wrapper rather than an exception, because the
			// base constructor rejects null.
			if (instance == null)
			{
				return null;
			}

			// Maybe wrap object
			IntPtr key = (IntPtr)instance;

			// A candidate wrapper is built before the lookup, so under a race two threads may each
			// build one, and only one is kept.
			Device wrapper = new Device(instance);

			Device instanceWrapper = _instanceWrapperMap.GetOrAdd(key, wrapper);

			// The losing candidate is detached so that nothing can reach the native device through
			// it; the shared wrapper stays the only live one.
			if (!ReferenceEquals(instanceWrapper, wrapper))
			{
				// We are discarding this instance
				wrapper.Detach();
			}

			return instanceWrapper;
		}

		/// <summary>
		/// Starts the streams: the listeners set get the frames on the library's threads.
		/// </summary>
		public unsafe bool Start()
		{
			return Module1.Start(Instance);
		}

		/// <summary>
		/// Stops the streams; once it returns, no listener is called any more.
		/// </summary>
		public unsafe bool Stop()
		{
			return Module1.Stop(Instance);
		}

		public unsafe bool Close()
		{
			return Module1.Close(Instance);
		}

		public unsafe IrCameraParams GetIrCameraParams()
		{
			return Module1.GetIrCameraParams(Instance);
		}

		public unsafe ColorCameraParams GetColorCameraParams()
		{
			return Module1.GetColorCameraParams(Instance);
		}

		/// <summary>
		/// The listener gets each colour frame and owns it (disposes it); null sets none. Set while
		/// the device is stopped.
		/// </summary>
		public unsafe void SetColorFrameListener(Action<FrameType, Frame> listener)
		{
			FrameListenerAdapter* adapter = listener == null ? null : Module1.NewFrameListenerAdapter(listener);
			Module1.SetColorFrameListener(Instance, adapter);
			Module1.DeleteFrameListenerAdapter(_colorListener);
			_colorListener = adapter;
		}

		/// <summary>
		/// As SetColorFrameListener, for the IR and the depth frames.
		/// </summary>
		public unsafe void SetIrAndDepthFrameListener(Action<FrameType, Frame> listener)
		{
			FrameListenerAdapter* adapter = listener == null ? null : Module1.NewFrameListenerAdapter(listener);
			Module1.SetIrAndDepthFrameListener(Instance, adapter);
			Module1.DeleteFrameListenerAdapter(_depthListener);
			_depthListener = adapter;
		}

		#region Implementation of Dispose

		/// <summary>
		/// This drops the map entry, so a later cast of the same pointer builds a fresh wrapper.
		/// </summary>
		private unsafe void DisposeManaged()
		{
			if (!IsDisposed)
			{
				// Remove from map
				IntPtr key = (IntPtr)Instance;

				Device wrapper = null;

				// A missing key is ignored; TryRemove then just returns false.
				_instanceWrapperMap.TryRemove(key, out wrapper);
			}
		}

		/// <summary>
		/// Once the native device is gone no listener is called any more.
		/// </summary>
		private unsafe void DeleteListeners()
		{
			Module1.DeleteFrameListenerAdapter(_colorListener);
			Module1.DeleteFrameListenerAdapter(_depthListener);
			_colorListener = _depthListener = null;
		}

		[HandleProcessCorruptedStateExceptionsAttribute]
		protected override void Dispose(bool disposing)
		{
			// Only the disposing path touches the static map, because managed objects must not be
			// used from a finalizer.
			if (disposing)
			{
				// The finally makes sure the base class still frees the native state when removing
				// the map entry throws.
				try
				{
					DisposeManaged();
				}
				finally
				{
					// Delegate to base class
					base.Dispose(true);

					DeleteListeners();
				}
			}
			else
			{
				// Delegate to base class
				base.Dispose(false);
			}
		}

		#endregion
	}
}
