// Stand-in for SharpDX.Direct3D9 (not served): only the members zalmeRa's D3DImageTextureHandler calls. Opening
// Direct3D 9Ex fails as on a machine without it, so no device, texture or surface ever exists.
using System;

namespace SharpDX.Direct3D9
{
    public class Direct3DEx : IDisposable
    {
        internal static NotSupportedException NoDirect3D() => new NotSupportedException("No Direct3D 9Ex (SharpDX.Direct3D9 stand-in).");

        public Direct3DEx() => throw NoDirect3D();

        public int AdapterCount => throw NoDirect3D();
        public long GetAdapterLuid(int adapter) => throw NoDirect3D();
        public void Dispose() => throw NoDirect3D();
    }

    public class DeviceEx : IDisposable
    {
        public DeviceEx(Direct3DEx direct3D, int adapter, DeviceType deviceType, IntPtr controlHandle, CreateFlags createFlags, PresentParameters presentParameters) => throw Direct3DEx.NoDirect3D();

        public void Dispose() => throw Direct3DEx.NoDirect3D();
    }

    public class Texture : IDisposable
    {
        public Texture(DeviceEx device, int width, int height, int levelCount, Usage usage, Format format, Pool pool, ref IntPtr sharedHandle) => throw Direct3DEx.NoDirect3D();

        public Surface GetSurfaceLevel(int level) => throw Direct3DEx.NoDirect3D();
        public void Dispose() => throw Direct3DEx.NoDirect3D();
    }

    public class Surface : IDisposable
    {
        private Surface() => throw Direct3DEx.NoDirect3D();

        public IntPtr NativePointer => throw Direct3DEx.NoDirect3D();
        public void Dispose() => throw Direct3DEx.NoDirect3D();
    }

    public struct PresentParameters
    {
        public bool Windowed;
        public SwapEffect SwapEffect;
        public IntPtr DeviceWindowHandle;
        public PresentInterval PresentationInterval;
        public int BackBufferWidth;
        public int BackBufferHeight;
    }

    public enum Format
    {
        A8R8G8B8 = 21,
        X8R8G8B8 = 22
    }

    public enum SwapEffect
    {
        Discard = 1
    }

    [Flags]
    public enum PresentInterval
    {
        Default = 0
    }

    [Flags]
    public enum CreateFlags
    {
        FpuPreserve = 2,
        Multithreaded = 4,
        HardwareVertexProcessing = 64
    }

    public enum DeviceType
    {
        Hardware = 1
    }

    [Flags]
    public enum Usage
    {
        RenderTarget = 1
    }

    public enum Pool
    {
        Default = 0
    }
}
