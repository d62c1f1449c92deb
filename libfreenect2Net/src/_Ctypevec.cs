/*
 * Opaque block of declared size; the long field only anchors storage.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 32), NativeCppClass]
internal struct _Ctypevec
{
	private long _data;
}
