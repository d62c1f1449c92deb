/*
 * Opaque value type sized by StructLayout; its contents stay native-only.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 62), NativeCppClass, UnsafeValueType]
internal struct OpaqueStruct62
{
	private long _data;
}
