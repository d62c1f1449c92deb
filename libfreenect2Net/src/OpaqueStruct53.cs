/*
 * Opaque native-layout block with a fixed declared byte count.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 53), UnsafeValueType, NativeCppClass]
internal struct OpaqueStruct53
{
	private long _data;
}
