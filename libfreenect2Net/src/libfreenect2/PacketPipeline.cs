using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace libfreenect2
{
	/// <summary>
	/// The native libfreenect2::PacketPipeline (the chosen colour and depth processors), used only through pointers.
	/// </summary>
	[StructLayout(LayoutKind.Sequential), NativeCppClass]
	public struct PacketPipeline
	{
		private long _data;
	}
}
