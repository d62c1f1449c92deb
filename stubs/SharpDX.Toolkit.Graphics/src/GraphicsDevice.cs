// Stand-in for SharpDX.Toolkit.Graphics.GraphicsDevice (SharpDX 2.x Toolkit, not served): creating a device fails
// as on a machine without a Direct3D 11 GPU, so no device, and no resource made on one, ever exists.
using System;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;

namespace SharpDX.Toolkit.Graphics
{
    public class GraphicsDevice : Component
    {
        internal static NotSupportedException NoDevice() => new NotSupportedException("No Direct3D 11 device (SharpDX Toolkit stand-in).");

        private GraphicsDevice() => throw NoDevice();

        public static GraphicsDevice New(GraphicsAdapter adapter, DeviceCreationFlags flags = DeviceCreationFlags.None, params FeatureLevel[] featureLevels) => throw NoDevice();

        public GraphicsAdapter Adapter => throw NoDevice();
        public GraphicsPresenter Presenter { get => throw NoDevice(); set => throw NoDevice(); }
        public ViewportF Viewport { get => throw NoDevice(); set => throw NoDevice(); }
        public PrimitiveQuad Quad => throw NoDevice();

        public void Clear(Color4 color) => throw NoDevice();
        public void SetRenderTargets(RenderTarget2D renderTarget) => throw NoDevice();
        public void Dispatch(int threadGroupCountX, int threadGroupCountY, int threadGroupCountZ) => throw NoDevice();
        public void Present() => throw NoDevice();

        public static implicit operator Device(GraphicsDevice from) => throw NoDevice();
        public static implicit operator DeviceContext(GraphicsDevice from) => throw NoDevice();
    }

    public class PrimitiveQuad
    {
        public void Draw(Texture2DBase texture, SamplerState samplerState = null, bool setupGeometryShader = false) => throw GraphicsDevice.NoDevice();
    }

    public class SamplerState
    {
    }
}
