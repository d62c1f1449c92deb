/*
 * Opaque block sized by StructLayout; managed code sees none of its contents.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 54), NativeCppClass, UnsafeValueType]
internal struct OpaqueStruct54
{
	private long _data;
}
