/*
 * Builds the frame loader, texture producer and background subtractor for a Bayer channel. Each
 * method checks the channel format first, so it throws before any GPU resource is made for an
 * unsupported format.
 */
using zalmeRa;
using System;
using cymeRo.Base.VideoSource;

namespace cymeRo.Rendering.SharpDX
{
    /// <summary>
    /// Supplies the pipeline parts for BayerRggb and BayerGrbg frames and rejects any other
    /// format.
    /// </summary>
    internal class BayerPipelinePartsFactory : IPipelinePartsFactory
    {
        public IFrameLoader CreateFrameLoader(SharpDXContext context, RenderChannelDescriptor descriptor)
        {
            CheckFormatSupported(descriptor);
            // One byte per pixel, so a 640×480 frame needs 307200 bytes.
            return new SimpleFrameLoader(context.Device, descriptor.Channel.Resolution.TotalPixels);
        }

        public ITextureProducer CreateTextureProducer(SharpDXContext context, RenderChannelDescriptor descriptor)
        {
            CheckFormatSupported(descriptor);
            return new BayerTextureProducer(context, descriptor.Channel);
        }

        public IBackgroundSubtractor CreateBackgroundSubtractor(
            SharpDXContext context, RenderChannelDescriptor descriptor, byte[] background, BackgroundMarkers backgroundMarkers)
        {
            CheckFormatSupported(descriptor);
            // Takes only the Bayer entry from the marker set, so backgroundMarkers itself must not
            // be null.
            return new BayerBackgroundSubtractor(context, descriptor.Channel, background, backgroundMarkers.Bayer);
        }

        /// <summary>
        /// The thrown parameter name is the literal path "descriptor.Channel.Format", built with
        /// nameof.
        /// </summary>
        private static void CheckFormatSupported(RenderChannelDescriptor descriptor)
        {
            if (descriptor.Channel.Format != VideoFormat.BayerGrbg && descriptor.Channel.Format != VideoFormat.BayerRggb) {
                var reason = $"Invalid video format {descriptor.Channel.Format}.";
                throw new ArgumentOutOfRangeException($"{nameof(descriptor)}.{nameof(descriptor.Channel)}.{nameof(descriptor.Channel.Format)}", reason);
            }
        }
    }
}
