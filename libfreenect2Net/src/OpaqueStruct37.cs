/*
 * Opaque value type sized by StructLayout; no member exposes its bytes.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 37), NativeCppClass, UnsafeValueType]
internal struct OpaqueStruct37
{
	private long _data;
}
