/*
 * Opaque native-layout records: the outer type and the nested EHParameters each reserve their
 * declared byte size and expose no fields.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 64), NativeCppClass]
internal struct EHExceptionRecord
{
	private long _data;

	[CLSCompliant(false), StructLayout(LayoutKind.Sequential, Size = 32), NativeCppClass]
	public struct EHParameters
	{
		private long _data;
	}
}
