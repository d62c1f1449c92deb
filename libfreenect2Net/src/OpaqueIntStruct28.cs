/*
 * Opaque block sized by StructLayout; no member exposes its contents to managed code.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 28), NativeCppClass]
internal struct OpaqueIntStruct28
{
	private int _data;
}
