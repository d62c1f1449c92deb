/*
 * Opaque value type of declared size; its contents stay hidden from managed code.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 40), NativeCppClass, UnsafeValueType]
internal struct OpaqueStruct40
{
	private long _data;
}
