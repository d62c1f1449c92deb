/*
 * Opaque native-layout block sized by StructLayout, not by its int field.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 44), NativeCppClass, UnsafeValueType]
internal struct _Cvtvec
{
	private int _data;
}
