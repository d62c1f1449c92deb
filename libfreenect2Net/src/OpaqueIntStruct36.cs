/*
 * Opaque native-layout block whose byte count comes from the Size argument.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 36), NativeCppClass]
internal struct OpaqueIntStruct36
{
	private int _data;
}
