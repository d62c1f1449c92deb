using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

/// <summary>
/// The native frame listener that hands a device's frames to its wrapper, used only through pointers.
/// </summary>
[StructLayout(LayoutKind.Sequential), NativeCppClass]
internal struct FrameListenerAdapter
{
	private long _data;
}
