/*
 * Opaque value type sized by StructLayout; the field only anchors storage.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 44), UnsafeValueType, NativeCppClass]
internal struct OpaqueStruct44
{
	private long _data;
}
