/*
 * Opaque native-layout block; no member reads or writes its bytes.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 50), UnsafeValueType, NativeCppClass]
internal struct OpaqueStruct50
{
	private long _data;
}
