/*
 * Chooses how a video panel shows a device. When enabled, it uses a rendering pipeline from the
 * configured factory, as long as the device's format maps to a channel descriptor the factory
 * supports. Otherwise it uses a bitmap channel. Both paths replace the device's active sink so
 * that frames reach the returned channel. The pipeline flag stays false until SetPipelineEnabled
 * turns it on, and the other two overloads hand off directly to ChannelFactory2.
 */
using zalleLixDepthSensorCalibration;
using cytaRia;
using cymeRo.Base.VideoSource;
using cymeRo.Rendering.SharpDX;
using zensaNix;
using zensaNix.VideoPanel;
using System;
using SharpDX.Toolkit.Graphics;

internal sealed class VideoPanelChannelProvider : IVideoPanelChannelFactory
{
   private readonly ICameraRenderingPipelineFactory<IVideoPanelChannel> m_Factory;
   private bool m_UseSharpDx;

   public VideoPanelChannelProvider()
   {
      // May be null, and CreateChannel then always takes the bitmap path.
      m_Factory = ChannelConfiguration.GetPipelineFactory();
   }

   private static readonly TraceWriter s_Log = new TraceWriter(typeof(VideoPanelChannelProvider));

   public bool IsPipelineEnabled()
   {
      return m_UseSharpDx;
   }

   public void SetPipelineEnabled(bool useSharpDx)
   {
      m_UseSharpDx = useSharpDx;
   }

   public IVideoPanelChannel CreateChannel(DeviceSource source)
   {
      if (IsPipelineEnabled() && m_Factory != null)
      {
         RenderChannelDescriptor d = null;
         // A NotSupportedException from the mapper means the format has no descriptor. It is
         // swallowed so the method falls back to a bitmap channel.
         try
         {
            RenderChannelDescriptor desc = VideoFormatMapper.CreateChannelDescriptor(source);
            d = desc;
         }
         catch (NotSupportedException)
         {
         }
         if (d != null && m_Factory.SupportsChannel(d))
         {
            // No background is given to the pipeline.
            ICameraRenderingPipeline<IVideoPanelChannel> pipeline = m_Factory.CreateWithoutBackground(d, null);
            this.SetPreRenderFilter(source, pipeline);
            VideoFrameRenderer<IVideoPanelChannel> renderer = new VideoFrameRenderer<IVideoPanelChannel>(pipeline, true);
            source.SetActiveSink(renderer);
            VideoPanelChannelProvider.s_Log.Information(string.Format(EncryptedResourceLoader.GetString(382299074), source));
            // The caller gets the pipeline's destination channel, while the renderer stays
            // attached to the source as its sink.
            return pipeline.Destination;
         }
      }
      // Reached when the pipeline is disabled, the factory is null, or the descriptor is missing
      // or unsupported.
      BitmapVideoPanelChannel channel = ChannelFactory2.CreateBitmapChannel(source);
      this.SetBitmapVideoPanelChannelPixelFormatAndPreRenderFilter(source, channel);
      VideoPanelChannelProvider.s_Log.Information(string.Format(EncryptedResourceLoader.GetString(382298885), source));
      return channel;
   }

   private void SetPreRenderFilter(DeviceSource source, ICameraRenderingPipeline<IVideoPanelChannel> pipeline)
   {
      IRenderTargetFactory renderTargetFactory = source as IRenderTargetFactory;
      IPreRenderFilterable preRenderFilterable = pipeline as IPreRenderFilterable;
      // Nothing is configured unless the source can produce render targets and the pipeline
      // accepts pre-render filters.
      if (renderTargetFactory == null || preRenderFilterable == null)
         return;
      renderTargetFactory.SetRenderFormat(preRenderFilterable, null);
   }

   private void SetBitmapVideoPanelChannelPixelFormatAndPreRenderFilter(DeviceSource source, BitmapVideoPanelChannel channel)
   {
      IBitmapProcessor processor = (source as IRenderTargetFactory)?.GetBitmapProcessor();
      // Without a processor, the channel keeps its default pixel format and the source's sink is
      // left unchanged.
      if (processor == null)
         return;
      // The old sink is disposed before a filtered forwarder replaces it. The forwarder passes
      // frames through the processor into the channel adapter.
      DisposableHelper.SafeDispose(source.GetActiveSink());
      // The channel's pixel format is matched to the processor's output format.
      channel.PixelFormat = PixelFormatMapper.ToPixelFormat(processor.GetBitmapFormat());
      BitmapPanelChannelAdapter adapter = new BitmapPanelChannelAdapter(channel);
      source.SetActiveSink(new FilteredForwarder(adapter, processor));
   }

   public IVideoPanelChannel CreateChannel(DeviceSource source, KinectSkeletonSource skeletonSource)
   {
      return ChannelFactory2.CreateVideoChannel(source, skeletonSource);
   }

   public IVideoPanelChannel CreateChannel(DeviceInfo3 deviceInfo)
   {
      return ChannelFactory2.CreateDataChannel(deviceInfo);
   }
}
