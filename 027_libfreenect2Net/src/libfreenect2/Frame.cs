using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace libfreenect2
{
	/// <summary>
	/// The native libfreenect2::Frame, used only through pointers.
	/// </summary>
	[StructLayout(LayoutKind.Sequential), NativeCppClass]
	public struct Frame
	{
		private long _data;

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
