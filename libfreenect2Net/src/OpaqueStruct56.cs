/*
 * Opaque value type whose Size argument fixes its footprint.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 56), NativeCppClass, UnsafeValueType]
internal struct OpaqueStruct56
{
	private long _data;
}
