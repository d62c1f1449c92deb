/*
 * Opaque native-layout value type whose Size argument fixes its byte count.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 42), NativeCppClass, UnsafeValueType]
internal struct OpaqueStruct42
{
	private long _data;
}
