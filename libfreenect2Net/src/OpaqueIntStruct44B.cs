/*
 * Opaque native-layout value type; its bytes are reachable only from native code.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 44), NativeCppClass]
internal struct OpaqueIntStruct44B
{
	private int _data;
}
