/*
 * Opaque native-layout block whose declared size sets the byte count.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 36), UnsafeValueType, NativeCppClass]
internal struct OpaqueStruct36
{
	private long _data;
}
