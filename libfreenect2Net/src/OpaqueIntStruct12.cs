/*
 * Opaque block whose StructLayout Size, not its int field, sets the byte count.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 12), NativeCppClass]
internal struct OpaqueIntStruct12
{
	private int _data;
}
