/*
 * Opaque native-layout block; the long field only reserves storage.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 57), NativeCppClass, UnsafeValueType]
internal struct OpaqueStruct57
{
	private long _data;
}
