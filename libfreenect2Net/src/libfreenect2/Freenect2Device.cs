using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace libfreenect2
{
	/// <summary>
	/// The native libfreenect2::Freenect2Device, used only through pointers.
	/// </summary>
	[StructLayout(LayoutKind.Sequential), NativeCppClass]
	public struct Freenect2Device
	{
		private long _data;
	}
}
