using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace libfreenect2
{
	/// <summary>
	/// The native libfreenect2::Freenect2 library context, used only through pointers (its size is the native library's).
	/// </summary>
	[StructLayout(LayoutKind.Sequential), NativeCppClass]
	public struct Freenect2
	{
		private long _data;
	}
}
