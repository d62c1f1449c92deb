using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

/// <summary>
/// The native frame listener that hands a device's frames to its wrapper, used only through pointers:
/// it holds the managed listener as a gcroot (a GCHandle).
/// </summary>
[StructLayout(LayoutKind.Sequential), NativeCppClass]
internal struct FrameListenerAdapter
{
	internal IntPtr Listener;
}
