// Stand-in for SharpDX.Toolkit.Graphics.GraphicsPresenter and PresentationParameters (SharpDX 2.x Toolkit, not
// served): a presenter needs a device, which the stand-in never creates.
using SharpDX.DXGI;

namespace SharpDX.Toolkit.Graphics
{
    public abstract class GraphicsPresenter : Component
    {
        protected GraphicsPresenter(GraphicsDevice device, PresentationParameters presentationParameters)
        {
            GraphicsDevice = device;
            Description = presentationParameters;
        }

        public GraphicsDevice GraphicsDevice { get; }
        public PresentationParameters Description { get; }
        public ViewportF DefaultViewport => throw GraphicsDevice.NoDevice();

        public abstract RenderTarget2D BackBuffer { get; }
        public abstract object NativePresenter { get; }
        public abstract bool IsFullScreen { get; set; }
        public abstract void Present();

        public virtual bool Resize(int width, int height, Format format, Rational? refreshRate = null) => throw GraphicsDevice.NoDevice();
    }

    public class PresentationParameters
    {
        public int BackBufferWidth { get; set; }
        public int BackBufferHeight { get; set; }
        public PixelFormat BackBufferFormat { get; set; }
        public DepthFormat DepthStencilFormat { get; set; }
        public object DeviceWindowHandle { get; set; }
        public bool IsFullScreen { get; set; }
        public MSAALevel MultiSampleCount { get; set; }
        public PresentInterval PresentationInterval { get; set; }
    }
}
