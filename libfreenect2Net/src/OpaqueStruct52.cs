/*
 * Opaque value type whose declared size, not its field, defines its bytes.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 52), UnsafeValueType, NativeCppClass]
internal struct OpaqueStruct52
{
	private long _data;
}
