/*
 * Builds the YUYV versions of the frame loader, texture producer and background subtractor. Before
 * constructing anything, it rejects any descriptor whose channel format is not Yuyv.
 */
using System;
using zalmeRa;
using cymeRo.Base.VideoSource;

namespace cymeRo.Rendering.SharpDX
{
    internal class YuyvPipelinePartsFactory : IPipelinePartsFactory
    {
        public IFrameLoader CreateFrameLoader(SharpDXContext context, RenderChannelDescriptor descriptor)
        {
            CheckFormat(descriptor);
            // YUYV uses two bytes per pixel, so the loader is given TotalPixels * 2; for example,
            // 307200 pixels give 614400.
            return new SimpleFrameLoader(context.Device, descriptor.Channel.Resolution.TotalPixels * 2);
        }

        public ITextureProducer CreateTextureProducer(SharpDXContext context, RenderChannelDescriptor descriptor)
        {
            CheckFormat(descriptor);
            return new YuyvTextureProducer(context, descriptor.Channel.Resolution);
        }

        public IBackgroundSubtractor CreateBackgroundSubtractor(SharpDXContext context, RenderChannelDescriptor descriptor, byte[] background, BackgroundMarkers backgroundMarkers)
        {
            CheckFormat(descriptor);
            // Only the Yuyv member of the marker set is passed on.
            return new YuyvBackgroundSubtractor(context, descriptor.Channel.Resolution, background, backgroundMarkers.Yuyv);
        }

        private static void CheckFormat(RenderChannelDescriptor descriptor)
        {
            // The exception message names the rejected format.
            if (descriptor.Channel.Format != VideoFormat.Yuyv)
                throw new ArgumentOutOfRangeException("descriptor.Channel.Format", string.Format("Invalid video format {0}.", descriptor.Channel.Format));
        }
    }
}
