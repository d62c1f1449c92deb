/*
 * Opaque block sized by StructLayout; the long field only anchors storage.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 35), NativeCppClass, UnsafeValueType]
internal struct OpaqueStruct35
{
	private long _data;
}
