/*
 * Describes a video stream's frame format, frame rate and frame dimensions, validated once in the
 * constructor and fixed afterwards by private setters. The byte size of a frame is not stored;
 * each read asks FrameFormat for the size at these dimensions.
 */
using System;

namespace cymeRo.VideoStream
{
    // Class provides information about video stream

    internal sealed class VideoStreamInfo
    {
        // constructor
        public VideoStreamInfo(FrameFormat frameFormat, int framesPerSecond, 
            int width, int height)
        {
            // Rejects a null format and any rate, width or height below 1, so FrameSizeInBytes
            // never receives zero or negative dimensions.
            if (frameFormat == null)
            {
                throw new ArgumentNullException("frameFormat");
            }

            if (framesPerSecond < 1)
            {
                throw new ArgumentOutOfRangeException("framesPerSecond");
            }

            if (width < 1)
            {
                throw new ArgumentOutOfRangeException("width");
            }

            if (height < 1)
            {
                throw new ArgumentOutOfRangeException("height");
            }

            FrameFormat = frameFormat;
            FramesPerSecond = framesPerSecond;
            FrameWidth      = width;
            FrameHeight     = height;
        }

        // Get frame format
        public FrameFormat FrameFormat { get; private set; }

        // Get frames per second

        public int FramesPerSecond { get; private set; }

        // Get Frame Width
        public int FrameWidth { get; private set; }

        // Get Frame Height
        public int FrameHeight { get; private set; }

        // Get Frame size
        public int FrameSizeInBytes
        {
            // Computed on every read, so it always reflects what FrameFormat.GetFrameSizeInBytes
            // returns for the stored width and height.
            get { return FrameFormat.GetFrameSizeInBytes(FrameWidth, FrameHeight); } 
        }
    }
}
