/*
 * Opaque native-layout block whose footprint comes from the Size argument.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 45), UnsafeValueType, NativeCppClass]
internal struct OpaqueStruct45
{
	private long _data;
}
