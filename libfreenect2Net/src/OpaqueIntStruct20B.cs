/*
 * Opaque native-layout value type; its declared size exceeds the one field it holds.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 20), NativeCppClass]
internal struct OpaqueIntStruct20B
{
	private int _data;
}
