/*
 * Implements ICameraRenderingPipeline for any reference-type destination in an abstract internal
 * class that mixes no-op and throwing members: the three-argument Render, Dispose and the
 * RenderWithBackgroundSubtraction setter do nothing, while the getters and the four-argument
 * Render throw NotImplementedException.
 */
using System;

namespace cymeRo.Base.VideoSource.Contracts
{
    internal abstract class CameraRenderingPipelineContract<TDestination> : ICameraRenderingPipeline<TDestination>
        where TDestination : class
    {
        #region Public Methods
        #region Interface: ICameraRenderingPipeline<TDestination>
        
        public TDestination Destination => throw new NotImplementedException();
        public bool IsDisposed => throw new NotImplementedException();
        public bool RenderWithBackgroundSubtraction { get => throw new NotImplementedException(); set { } }
        
        public void Render(byte[] frameData, int offset, int length) {}
        public void Render(byte[] frameData, int offset, int length, out double? backgroundArea) => throw new NotImplementedException();

        #region Interface: IDisposable
        
        /// <summary>
        /// Dispose does nothing, so a using block around the pipeline ends normally.
        /// </summary>
        public void Dispose() {}
        
        #endregion
        #endregion
        #endregion
    }
}
