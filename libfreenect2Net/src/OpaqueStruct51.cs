/*
 * Opaque block sized by StructLayout; the single field only anchors storage.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 51), NativeCppClass, UnsafeValueType]
internal struct OpaqueStruct51
{
	private long _data;
}
