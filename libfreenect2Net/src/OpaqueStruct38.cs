/*
 * Opaque native-layout block; the Size argument defines its footprint.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 38), UnsafeValueType, NativeCppClass]
internal struct OpaqueStruct38
{
	private long _data;
}
