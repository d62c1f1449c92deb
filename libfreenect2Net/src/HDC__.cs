/*
 * Opaque value type for native interop whose StructLayout size fixes its footprint.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 4), NativeCppClass]
internal struct HDC__
{
	private int _data;
}
