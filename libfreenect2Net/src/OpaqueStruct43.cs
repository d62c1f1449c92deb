/*
 * Opaque block of declared size with no members readable from managed code.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 43), UnsafeValueType, NativeCppClass]
internal struct OpaqueStruct43
{
	private long _data;
}
