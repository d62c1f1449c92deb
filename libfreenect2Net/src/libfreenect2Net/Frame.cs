/*
 * Frame wraps a native frame, either one handed over from a native pointer or one allocated by the
 * public constructor with width, height and a per-pixel byte size taken from the data format. The
 * timestamp is copied once at construction. Every other property reads the native frame through
 * Instance, so after Dispose those properties throw InvalidOperationException while TimeStamp
 * still returns its cached value.
 */
using System;
using System.Diagnostics.Contracts;
using libfreenect2Net.Internals;

namespace libfreenect2Net
{
	/// <summary>
	/// Wrapped libfreenect2::Frame instance
	/// </summary>
	public partial class Frame : NativeObjectBase
	{
		private readonly TimeSpan _timeStamp;

		/// <summary>
		/// Gray maps to 1 byte and Bgrx, Rgbx and Float map to 4 bytes. Raw and Invalid throw, so
		/// the public constructor rejects them before any native allocation is made.
		/// </summary>
		private static int GetBytesPerPixelForDataFormat(FrameDataFormat dataFormat)
		{
			switch (dataFormat)
			{
				case FrameDataFormat.Gray:
					return sizeof(sbyte);
				case FrameDataFormat.Bgrx:
				case FrameDataFormat.Rgbx:
				case FrameDataFormat.Float:
					return sizeof(float);
				default:
					throw new ArgumentOutOfRangeException(nameof(dataFormat));
			}
		}

		/// <summary>
		/// Raw and Invalid cases here are reachable only in principle, since the constructor has
		/// already thrown for them in GetBytesPerPixelForDataFormat.
		/// </summary>
		private libfreenect2.Frame.Format ConvertDataFormat(FrameDataFormat value)
		{
			switch (value)
			{
				case FrameDataFormat.Invalid:
					return libfreenect2.Frame.Format.Invalid;
				case FrameDataFormat.Raw:
					return libfreenect2.Frame.Format.Raw;
				case FrameDataFormat.Float:
					return libfreenect2.Frame.Format.Float;
				case FrameDataFormat.Bgrx:
					return libfreenect2.Frame.Format.BGRX;
				case FrameDataFormat.Rgbx:
					return libfreenect2.Frame.Format.RGBX;
				case FrameDataFormat.Gray:
					return libfreenect2.Frame.Format.Gray;
				default:
					throw new ArgumentOutOfRangeException(nameof(value));
			}
		}

		private unsafe Frame(libfreenect2.Frame* instance)
			: base(instance)
		{
			// The native timestamp counts 0.1 ms, which is 1000 ticks.
			_timeStamp = TimeSpan.FromTicks(instance->timestamp * 1000L);
		}

		/// <summary>
		/// A new frame of its own pixel memory, as libfreenect2::Frame(width, height, bytes_per_pixel).
		/// </summary>
		public unsafe Frame(int width, int height, FrameDataFormat dataFormat)
			: base(Module1.NewFrame(Checks.IsPositive(width, nameof(width)), Checks.IsPositive(height, nameof(height)), GetBytesPerPixelForDataFormat(dataFormat)))
		{
			// The native frame is created from a byte size alone, so the format has to be written
			// afterwards.
			Instance->format = ConvertDataFormat(dataFormat);
		}

		public TimeSpan TimeStamp => _timeStamp;

		public unsafe int Width => (int)Instance->width;

		public unsafe int Height => (int)Instance->height;

		public unsafe IntPtr Data => (IntPtr)Instance->data;

		public unsafe long Sequence => Instance->sequence;

		/// <summary>
		/// Unknown native formats map to Invalid instead of throwing.
		/// </summary>
		public unsafe FrameDataFormat DataFormat => Instance->format switch
		{
			libfreenect2.Frame.Format.Raw => FrameDataFormat.Raw,
			libfreenect2.Frame.Format.Float => FrameDataFormat.Float,
			libfreenect2.Frame.Format.BGRX => FrameDataFormat.Bgrx,
			libfreenect2.Frame.Format.RGBX => FrameDataFormat.Rgbx,
			libfreenect2.Frame.Format.Gray => FrameDataFormat.Gray,
			_ => FrameDataFormat.Invalid
		};


		/// <summary>
		/// Each call builds a new wrapper with no caching, unlike Device; a null pointer gives
		/// null.
		/// </summary>
		public static unsafe explicit operator Frame(libfreenect2.Frame* instance)
		{
			if (instance == null)
			{
				return null;
			}

			return new Frame(instance);
		}
	}
}
