/*
 * Opaque block of declared size; the long field exposes nothing of it.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 47), UnsafeValueType, NativeCppClass]
internal struct OpaqueStruct47
{
	private long _data;
}
