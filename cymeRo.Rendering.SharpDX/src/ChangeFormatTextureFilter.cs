/*
 * Converts a texture to a fixed pixel format by drawing it onto a render target of that format.
 * The target is kept between calls and rebuilt only when the input's device or size changes. An
 * input already in the target format is returned as is.
 */
using zalmeRa;
using SharpDX;
using SharpDX.Toolkit.Graphics;

namespace cymeRo.Rendering.SharpDX
{
    public class ChangeFormatTextureFilter : DisposableComponent, ITextureFilter
    {
        private RenderTarget2D renderTarget;

        public ChangeFormatTextureFilter(PixelFormat targetFormat)
        {
            TargetFormat = targetFormat;
        }

        /// <summary>
        /// A render target belongs to one device and has one size, so a change in either makes a
        /// new one.
        /// </summary>
        private void EnsureRenderTarget(Texture2DBase input)
        {
            if (renderTarget == null || renderTarget.GraphicsDevice != input.GraphicsDevice ||
                renderTarget.Width != input.Width || renderTarget.Height != input.Height)
            {
                if (renderTarget != null) {
                    // The old target is removed from the dispose collector and disposed before it
                    // is replaced, so it is not freed twice at teardown.
                    disposeCollector.RemoveAndDispose(ref renderTarget);
                }

                renderTarget = ToDispose(SharpDXFactory.AllocRenderTarget2D(
                    disposeCollector, input.GraphicsDevice, input.Width, input.Height,
                    TargetFormat, TextureFlags.ShaderResource | TextureFlags.RenderTarget));
            }
        }

        public PixelFormat TargetFormat { get; }

        public Texture2DBase Apply(Texture2DBase input)
        {
            // No GPU work is done here, and the caller gets back its own texture.
            if (input.Format == TargetFormat) {
                return input;
            }

            EnsureRenderTarget(input);

            // This leaves the converted target bound on the input's device after Apply returns.
            input.GraphicsDevice.SetRenderTargets(renderTarget);
            input.GraphicsDevice.Clear(Color.Red);
            input.GraphicsDevice.Quad.Draw(input, null, setupGeometryShader: true);

            // The same render target is returned on each call and is overwritten by the next
            // conversion.
            return renderTarget;
        }
    }
}
