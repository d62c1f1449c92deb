using System.Collections.Generic;

namespace cymeRo.Base.VideoSource
{
    /// <summary>
    /// A single camera or sensor that can be put into a video mode and made to stream frames;
    /// status and errors are reported through Status, ErrorMessage and StatusChanged.
    /// </summary>
    public interface IVideoSource : ISourceBase
    {
        /// <summary>
        /// Gets the supported video modes.
        /// </summary>
        IEnumerable<VideoMode> SupportedModes { get; }
        
        /// <summary>
        /// The mode to pass to Init when the caller has no preference; it is expected to be one of
        /// SupportedModes.
        /// </summary>
        VideoMode DefaultMode { get; }
        /// <summary>
        /// Returns false when the device cannot be set to the given mode, in which case streaming
        /// should not be started.
        /// </summary>
        bool Init(VideoMode mode);
        /// <summary>
        /// Returns false if streaming could not start; check ErrorMessage when Status has become
        /// Error.
        /// </summary>
        bool StartStreaming();
        void StopStreaming();
        void Deinit();

        /// <summary>
        /// Frames may arrive on a device thread rather than the UI thread, as for StatusChanged.
        /// </summary>
        event System.EventHandler<FrameReadyArgs> PrimaryFrameReady;
        /// <summary>
        /// Carries the second channel of the device, such as depth alongside colour.
        /// </summary>
        event System.EventHandler<FrameReadyArgs> SecondaryFrameReady;

        /// <summary>
        /// Gets the current video mode of the device.
        /// </summary>
        VideoMode CurrentMode { get; }

        /// <summary>
        /// Gets the status of the source.
        /// The value only has a valid value if all of the following is fulfilled:
        /// - The state of the source was not destroyed, this means that neither <see cref="IVideoSourceEnumerator.Dispose"/> nor <see cref="Dispose"/> was called
        /// This member is thread safe.
        /// </summary>
        VideoSourceStatus Status { get; }

        /// <summary>
        /// Gets the error message describing the error in the <see cref="VideoSourceStatus.Error"/>.
        /// This member is thread safe.
        /// </summary>
        string ErrorMessage { get; }

        /// <summary>
        /// This event is invoked when the status of the device changes.
        /// It is not guaranteed that invokation will be performed on the UI thread.
        /// If the status changes to <see cref="VideoSourceStatus.Error"/>, <see cref="ErrorMessage"/> will contain
        /// error message describing the situation.
        /// </summary>
        event System.EventHandler StatusChanged;

        /// <summary>
        /// Gets the horizontal field of view in degrees of the specific camera, if available.
        /// </summary>
        double? GetHorizontalFieldOfViewInDegrees(ChannelDescriptor channel);

        /// <summary>
        /// Gets the vertical field of view in degrees of the specific camera, if available.
        /// </summary>
        double? GetVerticalFieldOfViewInDegrees(ChannelDescriptor channel);

        /// <summary>
        /// When false, ShowBuiltInPropertyDialog is not expected to show anything.
        /// </summary>
        bool HasBuiltInPropertyDialog { get; }
        /// <summary>
        /// The owner window handle and screen position let the dialog open over the calling window.
        /// </summary>
        bool ShowBuiltInPropertyDialog(System.IntPtr hwndOwner, int x, int y);
    }
}
