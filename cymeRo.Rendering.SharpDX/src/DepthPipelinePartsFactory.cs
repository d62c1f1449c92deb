/*
 * Checks that a render channel carries 16-bit depth and builds the three per-channel parts for it:
 * frame loader, texture producer and background subtractor. Each creation method calls CheckFormat
 * first, so a channel in any other format throws before any GPU object is made. Every texture
 * producer gets the colour table passed to the constructor.
 */
using zalleLixDepthSensorCalibration;
using zalmeRa;
using cymeRo.Base.VideoSource;
using System;

namespace cymeRo.Rendering.SharpDX
{
    /// <summary>
    /// Builds the parts for 16-bit depth channels, where each pixel takes 2 bytes.
    /// </summary>
    internal class DepthPipelinePartsFactory : IPipelinePartsFactory
    {
        private readonly DepthColorTable colorTable;

        public DepthPipelinePartsFactory(DepthColorTable colorTable)
        {
            this.colorTable = colorTable;
        }

        public IFrameLoader CreateFrameLoader(SharpDXContext context, RenderChannelDescriptor descriptor)
        {
            CheckFormat(descriptor);
            // 2 bytes per pixel; for example, 640x480 gives a 614400-byte input buffer.
            return new SimpleFrameLoader(context.Device, descriptor.Channel.Resolution.TotalPixels * 2);
        }

        public ITextureProducer CreateTextureProducer(SharpDXContext context, RenderChannelDescriptor descriptor)
        {
            CheckFormat(descriptor);
            ChannelDescriptor channel = descriptor.Channel;
            // The even-width rule is enforced by the producer's constructor, not by this factory.
            return new DepthTextureProducer(context, channel.Resolution, colorTable);
        }

        public IBackgroundSubtractor CreateBackgroundSubtractor(SharpDXContext context, RenderChannelDescriptor descriptor,
            byte[] background, BackgroundMarkers backgroundMarkers)
        {
            CheckFormat(descriptor);
            ChannelDescriptor channel = descriptor.Channel;
            // The sensor model name selects the subtraction threshold.
            SpecDepthSensorModel model = DepthSensorsSpecifity.GetSpecModel(descriptor.VideoSourceModelName);
            // Only the depth markers are used, and the background bytes are passed on as raw depth
            // data with no decoding step.
            return new DepthBackgroundSubtractor(context, channel.Resolution, model, background, backgroundMarkers.Depth);
        }

        private static void CheckFormat(RenderChannelDescriptor descriptor)
        {
            if (descriptor.Channel.Format != VideoFormat.Depth)
            {
                // The message names the rejected format, which the exception's parameter path
                // alone would not show.
                throw new ArgumentOutOfRangeException(nameof(descriptor) + "." +
                    nameof(RenderChannelDescriptor.Channel) + "." + nameof(ChannelDescriptor.Format),
                    $"Format {descriptor.Channel.Format} is not supported by this factory.");
            }
        }
    }
}
