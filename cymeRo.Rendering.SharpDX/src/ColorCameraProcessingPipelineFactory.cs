/*
 * Creates colour camera rendering pipelines that write frames as byte arrays. It maps each
 * supported video format to a parts factory, and that factory supplies the frame loader and
 * texture producer. Each CreateWithoutBackground call makes a new device context and puts a
 * pipeline together around an ArrayTextureRenderer. Background subtraction is refused whatever the
 * format.
 */
using System.Collections.Generic;
using cymeRo.Base.VideoSource;
using zalmeRa;

namespace cymeRo.Rendering.SharpDX
{
    public class ColorCameraProcessingPipelineFactory : ICameraRenderingPipelineFactory<byte[]>
    {
        public static bool IsAvailable => CameraRenderingPipelineFactory.IsAvailable;

        /// <summary>
        /// Effects are loaded from this assembly under "Shaders", and this one provider is shared
        /// by every context this factory creates.
        /// </summary>
        private readonly IEffectDataProvider effectDataProvider =
            EffectDataProviderFactory.DefaultForAssembly(typeof(ColorCameraProcessingPipelineFactory).Assembly, true, "Shaders");

        private readonly IReadOnlyDictionary<VideoFormat, IPipelinePartsFactory> pipelinePartsFactoriesByFormat;


        public ColorCameraProcessingPipelineFactory()
        {
            // Construction fails at once on hardware that lacks support, before the format table
            // is built.
            if (!IsAvailable) {
                SharpDXFactory.ThrowNotSupportedOnCurrentHardware();
            }

            var bayerPartsFactory = new BayerPipelinePartsFactory();
            var bitmapPartsFactory = new BitmapPipelinePartsFactory();

            // Both Bayer layouts share one factory instance, and so do both bitmap layouts; JPEG
            // and YUYV each have their own.
            pipelinePartsFactoriesByFormat = new Dictionary<VideoFormat, IPipelinePartsFactory> {
                { VideoFormat.BayerGrbg, bayerPartsFactory },
                { VideoFormat.BayerRggb, bayerPartsFactory },
                { VideoFormat.BitmapBgr24, bitmapPartsFactory },
                { VideoFormat.BitmapRgb24, bitmapPartsFactory },
                { VideoFormat.Jpeg, new JpegPipelinePartsFactory() },
                { VideoFormat.Yuyv, new YuyvPipelinePartsFactory() }
            };
        }

        /// <summary>
        /// A channel is supported exactly when its format has an entry in the table.
        /// </summary>
        public bool SupportsChannel(RenderChannelDescriptor channelDescr)
        {
            return pipelinePartsFactoriesByFormat.ContainsKey(channelDescr.Channel.Format);
        }

        public ICameraRenderingPipeline<byte[]> CreateWithoutBackground(RenderChannelDescriptor descriptor, byte[] destination = null)
        {
            if (!SupportsChannel(descriptor)) {
                throw new System.NotSupportedException($"Format {descriptor.Channel.Format} is not supported.");
            }

            if (destination == null) {
                // A destination array is allocated at four bytes per pixel when none is given,
                // e.g. 1228800 bytes for 640×480.
                destination = new byte[descriptor.Channel.Resolution.TotalPixels * 4];
            }

            var textureRenderer = new ArrayTextureRenderer(destination);
            var partsFactory = pipelinePartsFactoriesByFormat[descriptor.Channel.Format];

            // Every pipeline gets its own context and device.
            var context = new SharpDXContext(SharpDXFactory.TryCreateSupportedDevice(), effectDataProvider);
            var frameLoader = partsFactory.CreateFrameLoader(context, descriptor);
            var frameProducer = partsFactory.CreateTextureProducer(context, descriptor);

            // The pipeline is built with a null subtractor, so it does no background subtraction.
            return new CameraRenderingPipeline<byte[]>(
                context.Device, destination, frameLoader, frameProducer, textureRenderer, subtractor: null);
        }

        public ICameraRenderingPipeline<byte[]> CreateWithBackground(
            RenderChannelDescriptor channelDescr, byte[] backgroundData, byte[] destination = null)
        {
            // This throws for every channel, including formats that SupportsChannel accepts.
            throw new System.NotSupportedException("Background subtraction is not supported.");
        }
    }
}
