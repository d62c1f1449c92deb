/*
 * Supplies pipeline parts for JPEG channels by decoding each frame on the CPU into Bgr24 pixels
 * and then treating the channel as a BitmapBgr24 bitmap. This lets texture production and
 * background subtraction reuse the bitmap classes. A JPEG background is decoded once through a
 * temporary frame loader, read back from its GPU buffer into a byte array, and handed to a
 * BitmapBackgroundSubtractor with the RGB marker.
 */
using zalmeRa;
using cymeRo.Base.VideoSource;
using System;
using System.Windows.Media;

namespace cymeRo.Rendering.SharpDX
{
    internal class JpegPipelinePartsFactory : IPipelinePartsFactory
    {
        private const VideoFormat BITMAP_FORMAT = VideoFormat.BitmapBgr24;

        /// <summary>
        /// Must stay byte-compatible with BITMAP_FORMAT, because the Bgr24 output feeds the BGR
        /// technique of BitmapTextureProducer.
        /// </summary>
        private readonly PixelFormat DECOMPRESSED_FORMAT = PixelFormats.Bgr24;

        public IFrameLoader CreateFrameLoader(SharpDXContext context, RenderChannelDescriptor descriptor)
        {
            return CreateFrameLoaderImpl(context, descriptor);
        }

        private JpegFrameLoader CreateFrameLoaderImpl(SharpDXContext context, RenderChannelDescriptor descriptor)
        {
            var resolution = descriptor.Channel.Resolution;
            return new JpegFrameLoader(context.Device, resolution, DECOMPRESSED_FORMAT);
        }

        public ITextureProducer CreateTextureProducer(SharpDXContext context, RenderChannelDescriptor descriptor)
        {
            CheckFormatSupported(descriptor);
            // The descriptor is rewritten to BitmapBgr24 because BitmapTextureProducer rejects the
            // Jpeg format.
            var channel = OverrideChannelDescriptor(descriptor.Channel);
            return new BitmapTextureProducer(context, channel);
        }

        public IBackgroundSubtractor CreateBackgroundSubtractor(
            SharpDXContext context, RenderChannelDescriptor descriptor, byte[] background,
            BackgroundMarkers backgroundMarkers)
        {
            CheckFormatSupported(descriptor);
            var channel = OverrideChannelDescriptor(descriptor.Channel);

            byte[] decompressedData;
            // This loader exists only to decode the background; disposing it frees its GPU buffer
            // once the bytes are copied out.
            using (var loader = CreateFrameLoaderImpl(context, descriptor))
            {
                decompressedData = DecompressBackgroundData(loader, background);
            }

            return new BitmapBackgroundSubtractor(context, channel, decompressedData, backgroundMarkers.Rgb);
        }

        private byte[] DecompressBackgroundData(JpegFrameLoader loader, byte[] background)
        {
            var loaded = loader.LoadFrame(background, 0, background.Length);

            // Sized from the GPU buffer's description rather than from the background length,
            // since background holds compressed JPEG bytes.
            byte[] result = new byte[loaded.Description.SizeInBytes];
            loaded.GetData(result);

            return result;
        }


        private static ChannelDescriptor OverrideChannelDescriptor(ChannelDescriptor descriptor)
        {
            return new ChannelDescriptor(BITMAP_FORMAT, descriptor.Resolution);
        }

        private static void CheckFormatSupported(RenderChannelDescriptor descriptor)
        {
            if (descriptor.Channel.Format != VideoFormat.Jpeg)
            {
                throw new ArgumentOutOfRangeException(nameof(descriptor) + "." + 
                    nameof(RenderChannelDescriptor.Channel) + "." + nameof(ChannelDescriptor.Format),
                    $"This factory only supports { VideoFormat.Jpeg } format.");
            }
        }
    }
}
