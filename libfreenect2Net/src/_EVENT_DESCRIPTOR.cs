/*
 * Opaque native-layout block of declared size with no readable members.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 16), NativeCppClass, UnsafeValueType]
internal struct _EVENT_DESCRIPTOR
{
	private long _data;
}
