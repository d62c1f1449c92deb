/*
 * Implements IVideoSource, and through it ISourceBase, in an abstract internal class whose getters
 * and methods throw NotImplementedException while its three events are field-like and start out
 * holding an empty delegate. Subscribing and unsubscribing on those events therefore work
 * normally, but the class itself never raises them. The ISourceBase members are explicit
 * implementations, reachable only through an ISourceBase reference.
 */
using System;
using System.Collections.Generic;

namespace cymeRo.Base.VideoSource.Contracts
{
    internal abstract class VideoSourceContract : IVideoSource
    {
        #region source capabilities

        public IEnumerable<VideoMode> SupportedModes => throw new NotImplementedException();
        public VideoMode DefaultMode => throw new NotImplementedException();

        #endregion
        
        #region methods
        
        /// <summary>
        /// Init throws for every mode, including DefaultMode, whose getter throws too, so a call
        /// sequence of Init followed by StartStreaming ends at Init.
        /// </summary>
        public bool Init(VideoMode mode) => throw new NotImplementedException();
        public bool StartStreaming() => throw new NotImplementedException();
        public void StopStreaming() => throw new NotImplementedException();
        public void Deinit() => throw new NotImplementedException();

        #endregion

        #region events

        // Current primary frame.
        public event EventHandler<FrameReadyArgs> PrimaryFrameReady = delegate {};
        // Current secondary frame (applies only when video mode is a Block).
        public event EventHandler<FrameReadyArgs> SecondaryFrameReady = delegate {};

        #endregion

        #region source info
        
        public VideoMode CurrentMode => throw new NotImplementedException();

        public VideoSourceStatus Status => throw new NotImplementedException();
        public string ErrorMessage => throw new NotImplementedException();
        /// <summary>
        /// The empty delegate initializer means the event is never null inside the class; outside
        /// code cannot remove that anonymous delegate, so the invocation list always keeps at least
        /// one entry.
        /// </summary>
        public event EventHandler StatusChanged = delegate {};

        /// <summary>
        /// Field-of-view queries throw for every channel rather than returning null, so the
        /// nullable result is never produced here.
        /// </summary>
        public double? GetHorizontalFieldOfViewInDegrees(ChannelDescriptor channel)
            => throw new NotImplementedException();
        
        public double? GetVerticalFieldOfViewInDegrees(ChannelDescriptor channel)
            => throw new NotImplementedException();

        public bool HasBuiltInPropertyDialog => throw new NotImplementedException();

        public bool ShowBuiltInPropertyDialog(IntPtr hwndOwner, int x, int y)
            => throw new NotImplementedException();

        #endregion

        #region ISourceBase
        
        string ISourceBase.ModelName => throw new NotImplementedException();
        string ISourceBase.ModelImageResourceName => throw new NotImplementedException();
        string ISourceBase.DevicePath => throw new NotImplementedException();

        bool ISourceBase.SetProperty(IProperty property, object value)
            => throw new NotImplementedException();
        
        object ISourceBase.GetProperty(IProperty property)
            => throw new NotImplementedException();
        
        bool ISourceBase.IsPropertyEnabled(IProperty property)
            => throw new NotImplementedException();

        IEnumerable<IProperty> ISourceBase.AllProperties
            => throw new NotImplementedException();

        #endregion
    }
}
