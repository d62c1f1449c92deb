/*
 * Builds a rendering pipeline for a video channel. It picks a per-format parts factory, creates a
 * fresh graphics device and D3DImage presenter for the channel's panel, and wires the loader,
 * texture producer, renderer and optional background subtractor into a CameraRenderingPipeline.
 * Hardware support is probed once per process and checked before any construction, while format
 * support is a plain lookup in the map built by the constructor. Pipelines from one factory share
 * its shader provider and background markers, but each gets its own device.
 */
using zalmeRa;
using cymeRo.Base.VideoSource;
using zensaNix.VideoPanel;
using SharpDX.Toolkit.Graphics;
using System;
using System.Collections.Generic;

namespace cymeRo.Rendering.SharpDX
{
    public class CameraRenderingPipelineFactory : ICameraRenderingPipelineFactory<IVideoPanelChannel>
    {
        private readonly IReadOnlyDictionary<VideoFormat, IPipelinePartsFactory> pipelinePartsFactoriesByFormat;
        /// <summary>
        /// Shaders are looked up under a Shaders location in this assembly, and every
        /// SharpDXContext built by this factory reuses this one provider.
        /// </summary>
        private readonly IEffectDataProvider effectDataProvider = EffectDataProviderFactory.DefaultForAssembly(
            typeof(CameraRenderingPipelineFactory).Assembly, true, "Shaders");
        private readonly BackgroundMarkers backgroundMarkers;

        #region Availability

        /// <summary>
        /// Thread-safe lazy initialization, so the probing device is created and disposed at most
        /// once even if several threads ask at the same time.
        /// </summary>
        private static readonly Lazy<bool> isAvailableLazy = new Lazy<bool>(IsAvailableImpl, true);

        public static bool IsAvailable => isAvailableLazy.Value;

        private static bool IsAvailableImpl()
        {
            // TryCreateSupportedDevice returns null when the hardware is unsupported. The using
            // statement tolerates null, so the probe either disposes a real device or does
            // nothing.
            using (GraphicsDevice dev = SharpDXFactory.TryCreateSupportedDevice())
            {
                return (dev != null);
            }
        }

        #endregion

        public CameraRenderingPipelineFactory(BackgroundMarkers backgroundMarkers, DepthColorTable colorTable)
        {
            // Fails at construction on unsupported hardware rather than at the first Create call.
            if (!IsAvailable)
            {
                SharpDXFactory.ThrowNotSupportedOnCurrentHardware();
            }
            this.backgroundMarkers = backgroundMarkers;

            Dictionary<VideoFormat, IPipelinePartsFactory> pipelineParts = new Dictionary<VideoFormat, IPipelinePartsFactory>();

            // One instance serves both Bayer orders, and likewise below for both 24-bit bitmap
            // orders. Formats not added here are reported unsupported by SupportsChannel and
            // rejected by CreateInternal.
            var bayerPartsFactory = new BayerPipelinePartsFactory();
            pipelineParts.Add(VideoFormat.BayerRggb, bayerPartsFactory);
            pipelineParts.Add(VideoFormat.BayerGrbg, bayerPartsFactory);

            var bitmapPartsFactory = new BitmapPipelinePartsFactory();
            pipelineParts.Add(VideoFormat.BitmapBgr24, bitmapPartsFactory);
            pipelineParts.Add(VideoFormat.BitmapRgb24, bitmapPartsFactory);

            var jpegPartsFactory = new JpegPipelinePartsFactory();
            pipelineParts.Add(VideoFormat.Jpeg, jpegPartsFactory);

            var yuyvPartsFactory = new YuyvPipelinePartsFactory();
            pipelineParts.Add(VideoFormat.Yuyv, yuyvPartsFactory);

            var depthPartsFactory = new DepthPipelinePartsFactory(colorTable);
            pipelineParts.Add(VideoFormat.Depth, depthPartsFactory);
            
            pipelinePartsFactoriesByFormat = pipelineParts;
        }

        public bool SupportsChannel(RenderChannelDescriptor channelDescr) => SupportsVideoFormat(channelDescr.Channel.Format);

        private bool SupportsVideoFormat(VideoFormat format)
        {
            return pipelinePartsFactoriesByFormat.ContainsKey(format);
        }

        /// <inheritdoc />
        public ICameraRenderingPipeline<IVideoPanelChannel> CreateWithoutBackground(
            RenderChannelDescriptor descriptor, IVideoPanelChannel destination = null)
        {
            return CreateInternal(descriptor, null, destination);
        }

        /// <inheritdoc />
        public ICameraRenderingPipeline<IVideoPanelChannel> CreateWithBackground(
            RenderChannelDescriptor descriptor, byte[] backgroundData, IVideoPanelChannel destination = null)
        {
            return CreateInternal(descriptor, backgroundData, destination);
        }

        private ICameraRenderingPipeline<IVideoPanelChannel> CreateInternal(
            RenderChannelDescriptor descriptor, byte[] backgroundData, IVideoPanelChannel destination)
        {
            ChannelDescriptor channel = descriptor.Channel;
            if (!SupportsVideoFormat(channel.Format))
            {
                throw new NotSupportedException($"Format {channel.Format} is not supported.");
            }

            // A caller-supplied destination must already be a D3DImageVideoPanelChannel, because
            // the presenter draws into it. When none is given, a new one is created with the
            // channel's resolution and name.
            D3DImageVideoPanelChannel d3dDest = null;
            if (destination != null)
            {
                d3dDest = destination as D3DImageVideoPanelChannel;
                if (d3dDest == null)
                {
                    throw new ArgumentOutOfRangeException(nameof(destination),
                        $@"Destination should have type {nameof(D3DImageVideoPanelChannel)}");
                }
            }
            if (d3dDest == null)
            {
                d3dDest = new D3DImageVideoPanelChannel(channel.Resolution.Width, channel.Resolution.Height)
                {
                    Name = channel.Name
                };
            }

            // Each pipeline gets its own device and presenter, which the pipeline disposes, so
            // neither is shared between channels.
            var presenter = CreateGraphicsDeviceAndPresenter(d3dDest);
            var renderer = new PresenterTextureRenderer(presenter.GraphicsDevice);

            IPipelinePartsFactory partsFactory = pipelinePartsFactoriesByFormat[descriptor.Channel.Format];
            var context = new SharpDXContext(presenter.GraphicsDevice, effectDataProvider);
            IFrameLoader loader = partsFactory.CreateFrameLoader(context, descriptor);
            ITextureProducer producer = partsFactory.CreateTextureProducer(context, descriptor);

            IBackgroundSubtractor subtractor = null;
            // A null or empty background yields no subtractor, which makes the pipeline report a
            // null background area.
            if (backgroundData != null && backgroundData.Length > 0)
            {
                subtractor = partsFactory.CreateBackgroundSubtractor(context, descriptor, backgroundData, backgroundMarkers);
            }

            var pipeline = new CameraRenderingPipeline<IVideoPanelChannel>(
                presenter.GraphicsDevice, d3dDest, loader, producer, renderer, subtractor);
            return pipeline;
        }

        private static D3DImageGraphicsPresenter CreateGraphicsDeviceAndPresenter(D3DImageVideoPanelChannel channnel)
        {
            // Hardware is checked again here, apart from the cached IsAvailable probe, because
            // this call needs a device that stays alive.
            GraphicsDevice device = SharpDXFactory.TryCreateSupportedDevice();
            if (device == null)
            {
                SharpDXFactory.ThrowNotSupportedOnCurrentHardware();
            }

            var presParams = new PresentationParameters()
            {
                // Do not use depth stencil, to allow D3DImage interop
                DepthStencilFormat = DepthFormat.None,
                BackBufferWidth = channnel.ImageWidth,
                BackBufferHeight = channnel.ImageHeight,
                BackBufferFormat = PixelFormat.B8G8R8X8.UNorm,
                PresentationInterval = PresentInterval.Immediate,
                IsFullScreen = false,
                MultiSampleCount = MSAALevel.None
            };

            var presenter = new D3DImageGraphicsPresenter(device, presParams, channnel);
            // Attaching the presenter to the device is what lets CameraRenderingPipeline.Dispose
            // reach it through device.Presenter.
            device.Presenter = presenter;

            return presenter;
        }
    }
}
