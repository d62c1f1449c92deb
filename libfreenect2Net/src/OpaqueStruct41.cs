/*
 * Opaque block sized by StructLayout; the single long field only reserves storage.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 41), NativeCppClass, UnsafeValueType]
internal struct OpaqueStruct41
{
	private long _data;
}
