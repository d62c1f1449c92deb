/*
 * Implements ICameraRenderingPipelineFactory in an abstract internal class whose channel check and
 * both create methods throw NotImplementedException, so no pipeline is ever returned.
 */
namespace cymeRo.Base.VideoSource.Contracts
{
    internal abstract class CameraRenderingPipelineFactoryContract<TDestination> : ICameraRenderingPipelineFactory<TDestination>
        where TDestination : class
    {
        #region Public Methods
        #region Interface: ICameraRenderingPipelineFactory <TDestination>
        
        public bool SupportsChannel(RenderChannelDescriptor channelDescr) => throw new System.NotImplementedException();
        
        /// <summary>
        /// The class constraint on TDestination is what lets destination default to null; callers
        /// may omit it, though the call throws either way.
        /// </summary>
        public ICameraRenderingPipeline<TDestination> CreateWithoutBackground(
            RenderChannelDescriptor channelDescr, TDestination destination = null) => throw new System.NotImplementedException();
        
        public ICameraRenderingPipeline<TDestination> CreateWithBackground(
            RenderChannelDescriptor channelDescr, byte[] backgroundData, TDestination destination = null)
            => throw new System.NotImplementedException();
        
        #endregion
        #endregion
    }
}
