// Stand-in for SharpDX.Toolkit.Graphics.GraphicsDevice and its states (SharpDX 2.x Toolkit, not served): creating a
// device fails as on a machine without a Direct3D 11 GPU, so no device, and no resource made on one, ever exists.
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

        public RasterizerStateCollection RasterizerStates => throw NoDevice();
        public DepthStencilStateCollection DepthStencilStates => throw NoDevice();

        public void Clear(Color4 color) => throw NoDevice();
        public void Clear(RenderTargetView renderTargetView, Color4 color) => throw NoDevice();
        public void Clear(UnorderedAccessView view, Int4 value) => throw NoDevice();
        public void SetRenderTargets(RenderTarget2D renderTarget) => throw NoDevice();
        public void SetRenderTargets(params RenderTargetView[] renderTargetViews) => throw NoDevice();
        public void ResetTargets() => throw NoDevice();
        public void SetRasterizerState(RasterizerState rasterizerState) => throw NoDevice();
        public void SetDepthStencilState(DepthStencilState depthStencilState, int stencilReference = 0) => throw NoDevice();
        public void SetVertexInputLayout(VertexInputLayout inputLayout) => throw NoDevice();
        public void SetVertexBuffer<T>(Buffer<T> vertexBuffer, int vertexIndex = 0) where T : struct => throw NoDevice();
        public void SetIndexBuffer(Buffer indexBuffer, bool is32Bit, int offset = 0) => throw NoDevice();
        public void DrawIndexed(PrimitiveType primitiveType, int indexCount, int startIndexLocation = 0, int baseVertexLocation = 0) => throw NoDevice();
        public void Dispatch(int threadGroupCountX, int threadGroupCountY, int threadGroupCountZ) => throw NoDevice();
        public void Present() => throw NoDevice();

        public static implicit operator Device(GraphicsDevice from) => throw NoDevice();
        public static implicit operator DeviceContext(GraphicsDevice from) => throw NoDevice();
    }

    public class PrimitiveQuad
    {
        public void Draw(Texture2DBase texture, SamplerState samplerState = null, bool setupGeometryShader = false) => throw GraphicsDevice.NoDevice();
    }

    public class SamplerState : GraphicsResource
    {
        public static SamplerState New(GraphicsDevice device, SamplerStateDescription description) => throw GraphicsDevice.NoDevice();
    }

    public class RasterizerState : GraphicsResource
    {
    }

    public class RasterizerStateCollection
    {
        public RasterizerState CullNone => throw GraphicsDevice.NoDevice();
    }

    public class DepthStencilState : GraphicsResource
    {
    }

    public class DepthStencilStateCollection
    {
        public DepthStencilState None => throw GraphicsDevice.NoDevice();
    }
}
