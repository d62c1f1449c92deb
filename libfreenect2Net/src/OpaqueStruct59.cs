/*
 * Opaque block of declared size; no member exposes its bytes.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 59), NativeCppClass, UnsafeValueType]
internal struct OpaqueStruct59
{
	private long _data;
}
