using System;
using System.Linq;

namespace cymeRo.Base.VideoSource
{
    /// <summary>
    /// An object that can be used to fire a <see cref="IVideoSourceChannel.VideoFrameReady"/> event.
    /// </summary>
    public sealed class FrameReadyArgs : EventArgs
    {
        /// <summary>
        /// Gets the data buffer of the frame with as many bytes used as indicated by <see cref="DataLength"/>.
        /// </summary>
        public byte[] DataOrNull { get; private set; }
        /// <summary>
        /// Gets the count of bytes in <see cref="DataOrNull"/> that represent actual data.
        /// </summary>
        public int DataLength { get; private set; }
        /// <summary>
        /// Gets data frame resolution.
        /// </summary>
        public VideoResolution Resolution { get; private set; }
        /// <summary>
        /// Gets the data format.
        /// </summary>
        public VideoFormat Format { get; private set; }
        /// <summary>
        /// Gets the time elapsed, in milliseconds, since the video source has started.
        /// </summary>
        public long TimeMilliseconds { get; private set; }
        /// <summary>
        /// Gets the number of the frame, if applicable.
        /// </summary>
        public long? FrameNumber { get; private set; }

        /// <summary>
        /// Constructs an instance with an indicated data length.
        /// </summary>
        /// <param name="dataOrNull">
        /// The data buffer containing frame data, or <c>null</c> if data omitted.
        /// </param>
        /// <param name="dataLength">
        /// The count of bytes in the data buffer actually used for data; the total length of the
        /// data buffer may actually be larger.
        /// </param>
        /// <param name="resolution"> The resolution of the data frame. </param>
        /// <param name="format"> The format of the data. </param>
        /// <param name="timeMilliseconds"> The time elapsed when frame was produced. </param>
        public FrameReadyArgs(byte[] dataOrNull, int dataLength, VideoResolution resolution, VideoFormat format, long timeMilliseconds, long? frameNumber = null)
        {
            // A zero or negative length drops the buffer to null, and the length is clamped to
            // zero, so consumers see either data with a positive length or nothing.
            this.DataOrNull = dataLength > 0 ? dataOrNull : null;
            this.DataLength = Math.Max(0, dataLength);
            this.Resolution = resolution;
            this.Format = format;
            this.TimeMilliseconds = timeMilliseconds;
            this.FrameNumber = frameNumber;
        }

        /// <summary>
        /// Constructs an instance with a default data length; useful for raw frame data.
        /// </summary>
        /// <param name="dataOrNull">
        /// The data buffer containing frame data, or <c>null</c> if data omitted.
        /// </param>
        /// <param name="resolution"> The resolution of the data frame. </param>
        /// <param name="format"> The format of the data. </param>
        /// <param name="timeMilliseconds"> The time elapsed when frame was produced. </param>
        public FrameReadyArgs(byte[] dataOrNull, VideoResolution resolution, VideoFormat format, long timeMilliseconds, long? frameNumber = null)
        {
            // With no explicit length, the whole buffer counts as data, and a null buffer gives a
            // length of 0.
            this.DataOrNull = dataOrNull;
            this.DataLength = dataOrNull == null ? 0 : dataOrNull.Length;
            this.Resolution = resolution;
            this.Format = format;
            this.TimeMilliseconds = timeMilliseconds;
            this.FrameNumber = frameNumber;
        }
    }
}
