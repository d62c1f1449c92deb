/*
 * Implements IDepthSensor in an abstract internal class; because it explicitly implements
 * IVideoSource and ISourceBase members, IDepthSensor must inherit both, directly or indirectly.
 * Its own members are public and throw NotImplementedException, as do all explicit IVideoSource
 * and ISourceBase members, including the add and remove accessors of the two frame events and
 * StatusChanged. Status is the one IVideoSource member declared public rather than explicit, so it
 * is reachable on the class type, while the other video and source members need a cast to the
 * interface.
 */
using System;
using System.Collections.Generic;
using zalleLixDepthSensorCalibration;

namespace cymeRo.Base.VideoSource.Contracts
{
    internal abstract class DepthSensorContract : IDepthSensor
    {
        #region interface: IDepthSensor
        
        public bool RequiresSoloBackgroundEvaluation => throw new NotImplementedException();

        public IDepthToCameraSpaceTable DepthToCameraSpaceTable => throw new NotImplementedException();
        public IDepthToColorApproximation DepthToColorApproximation => throw new NotImplementedException();
        
        /// <summary>
        /// UpdateCoordinateMapping throws, and the two mapping getters above it throw as well, so
        /// no coordinate table or approximation is ever produced.
        /// </summary>
        public void UpdateCoordinateMapping() => throw new NotImplementedException();

        #endregion
        
        #region interface: IVideoSource

        IEnumerable<VideoMode> IVideoSource.SupportedModes => throw new NotImplementedException();
        VideoMode IVideoSource.DefaultMode => throw new NotImplementedException();

        /// <summary>
        /// Init, StartStreaming, StopStreaming and Deinit all throw, so any call sequence through
        /// IVideoSource ends at its first call.
        /// </summary>
        bool IVideoSource.Init(VideoMode mode) => throw new NotImplementedException();
        bool IVideoSource.StartStreaming() => throw new NotImplementedException();
        void IVideoSource.StopStreaming() => throw new NotImplementedException();
        void IVideoSource.Deinit() => throw new NotImplementedException();

        /// <summary>
        /// Unlike VideoSourceContract, these events have throwing accessors and no backing field,
        /// so subscribing through IVideoSource raises an exception.
        /// </summary>
        event EventHandler<FrameReadyArgs> IVideoSource.PrimaryFrameReady
        {
            add => throw new NotImplementedException();
            remove => throw new NotImplementedException();
        }

        event EventHandler<FrameReadyArgs> IVideoSource.SecondaryFrameReady
        {
            add => throw new NotImplementedException();
            remove => throw new NotImplementedException();
        }

        VideoMode IVideoSource.CurrentMode => throw new NotImplementedException();

        /// <summary>
        /// Public rather than explicit, so Status can be read through a DepthSensorContract-typed
        /// reference without a cast, though the read still throws.
        /// </summary>
        public VideoSourceStatus Status => throw new NotImplementedException();
        string IVideoSource.ErrorMessage => throw new NotImplementedException();

        event EventHandler IVideoSource.StatusChanged
        {
            add => throw new NotImplementedException();
            remove => throw new NotImplementedException();
        }

        double? IVideoSource.GetHorizontalFieldOfViewInDegrees(ChannelDescriptor channel)
            => throw new NotImplementedException();

        double? IVideoSource.GetVerticalFieldOfViewInDegrees(ChannelDescriptor channel)
            => throw new NotImplementedException();

        bool IVideoSource.HasBuiltInPropertyDialog => throw new NotImplementedException();

        /// <summary>
        /// Throws without using hwndOwner, x or y, so no dialog is shown and the return value is
        /// never produced.
        /// </summary>
        bool IVideoSource.ShowBuiltInPropertyDialog(IntPtr hwndOwner, int x, int y)
            => throw new NotImplementedException();

        #endregion

        #region ISourceBase
        
        string ISourceBase.ModelName => throw new NotImplementedException();

        string ISourceBase.ModelImageResourceName => throw new NotImplementedException();

        string ISourceBase.DevicePath => throw new NotImplementedException();

        bool ISourceBase.SetProperty(IProperty property, object value) => throw new NotImplementedException();

        object ISourceBase.GetProperty(IProperty property) => throw new NotImplementedException();

        bool ISourceBase.IsPropertyEnabled(IProperty property) => throw new NotImplementedException();

        IEnumerable<IProperty> ISourceBase.AllProperties => throw new NotImplementedException();

        #endregion
    }
}
