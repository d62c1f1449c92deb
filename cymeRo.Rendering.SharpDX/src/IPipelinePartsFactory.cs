/*
 * Creates the per-format pipeline stages for one render channel: a frame loader, a texture
 * producer and a background subtractor.
 */
using zalmeRa;
using cymeRo.Base.VideoSource;

namespace cymeRo.Rendering.SharpDX
{
    internal interface IPipelinePartsFactory
    {
        IFrameLoader CreateFrameLoader(SharpDXContext context, RenderChannelDescriptor descriptor);
        ITextureProducer CreateTextureProducer(SharpDXContext context, RenderChannelDescriptor descriptor);
        IBackgroundSubtractor CreateBackgroundSubtractor(SharpDXContext context, RenderChannelDescriptor descriptor, byte[] background, BackgroundMarkers backgroundMarkers);
    }
}
