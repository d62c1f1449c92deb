/*
 * Builds the frame loader, texture producer and background subtractor for a 24-bit bitmap channel.
 * Each method checks the format first, so an unsupported channel throws before any GPU resource is
 * allocated.
 */
using System;
using zalmeRa;
using cymeRo.Base.VideoSource;

namespace cymeRo.Rendering.SharpDX
{
    /// <summary>
    /// Supplies the pipeline parts for BitmapBgr24 and BitmapRgb24 frames and rejects any other format.
    /// </summary>
    internal class BitmapPipelinePartsFactory : IPipelinePartsFactory
    {
        public IFrameLoader CreateFrameLoader(SharpDXContext context, RenderChannelDescriptor descriptor)
        {
            CheckFormatSupported(descriptor);
            // Three bytes per pixel, so a 640×480 frame needs 921600 bytes.
            return new SimpleFrameLoader(context.Device, descriptor.Channel.Resolution.TotalPixels * 3);
        }

        public ITextureProducer CreateTextureProducer(SharpDXContext context, RenderChannelDescriptor descriptor)
        {
            CheckFormatSupported(descriptor);
            return new BitmapTextureProducer(context, descriptor.Channel);
        }

        public IBackgroundSubtractor CreateBackgroundSubtractor(
            SharpDXContext context, RenderChannelDescriptor descriptor, byte[] background, BackgroundMarkers backgroundMarkers)
        {
            CheckFormatSupported(descriptor);
            // Only the RGB marker is used, so backgroundMarkers must be non-null and its Rgb entry
            // must be set for the subtractor's conversion to work.
            return new BitmapBackgroundSubtractor(context, descriptor.Channel, background, backgroundMarkers.Rgb);
        }

        /// <summary>
        /// A format outside the two bitmap layouts throws ArgumentOutOfRangeException, naming
        /// "descriptor.Channel.Format".
        /// </summary>
        private static void CheckFormatSupported(RenderChannelDescriptor descriptor)
        {
            if (descriptor.Channel.Format != VideoFormat.BitmapBgr24 && descriptor.Channel.Format != VideoFormat.BitmapRgb24) {
                var message = $"Invalid video format {descriptor.Channel.Format}.";
                throw new ArgumentOutOfRangeException($"{nameof(descriptor)}.{nameof(descriptor.Channel)}.{nameof(descriptor.Channel.Format)}", message);
            }
        }
    }
}
