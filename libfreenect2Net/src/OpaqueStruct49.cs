/*
 * Opaque value type whose byte count is set by StructLayout alone.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 49), UnsafeValueType, NativeCppClass]
internal struct OpaqueStruct49
{
	private long _data;
}
