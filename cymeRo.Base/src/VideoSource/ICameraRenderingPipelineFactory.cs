/*
 * Declares a factory that tells whether it supports a render channel and creates rendering
 * pipelines for it, with or without background data, for an optional destination.
 */
namespace cymeRo.Base.VideoSource
{
	public interface ICameraRenderingPipelineFactory<TDestination> where TDestination : class
	{
		bool SupportsChannel(RenderChannelDescriptor channelDescr);
		ICameraRenderingPipeline<TDestination> CreateWithoutBackground(RenderChannelDescriptor channelDescr, TDestination destination = null);
		ICameraRenderingPipeline<TDestination> CreateWithBackground(RenderChannelDescriptor channelDescr, byte[] backgroundData, TDestination destination = null);
	}
}
