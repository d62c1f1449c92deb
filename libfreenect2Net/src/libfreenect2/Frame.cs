using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace libfreenect2
{
	/// <summary>
	/// The native libfreenect2::Frame, used only through pointers: its public fields (timestamp in
	/// units of 0.1 ms).
	/// </summary>
	[StructLayout(LayoutKind.Sequential), NativeCppClass]
	public unsafe struct Frame
	{
		public nuint width;
		public nuint height;
		public nuint bytes_per_pixel;
		public byte* data;
		public uint timestamp;
		public uint sequence;
		public float exposure;
		public float gain;
		public float gamma;
		public uint status;
		public Format format;

		/// <summary>
		/// libfreenect2::Frame::Format, with the native library's values.
		/// </summary>
		public enum Format
		{
			Invalid = 0,
			Raw = 1,
			Float = 2,
			BGRX = 4,
			RGBX = 5,
			Gray = 6
		}
	}
}
