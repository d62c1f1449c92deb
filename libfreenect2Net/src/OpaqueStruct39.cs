/*
 * Opaque block whose byte count comes from StructLayout, not its field.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 39), NativeCppClass, UnsafeValueType]
internal struct OpaqueStruct39
{
	private long _data;
}
