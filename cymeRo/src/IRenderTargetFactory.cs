/*
 * Sets an optional SharpDX pixel format on a pre-render target and supplies a bitmap processor.
 */
using cymeRo.Rendering.SharpDX;
using SharpDX.Toolkit.Graphics;

internal interface IRenderTargetFactory
{
    void SetRenderFormat(IPreRenderFilterable target, PixelFormat? pixelFormat);
    IBitmapProcessor GetBitmapProcessor();
}
