/*
 * Converts each native frame into one fixed-size byte array and raises FrameReady synchronously
 * with that array, so every later frame overwrites what subscribers were given.
 */
using System;
using cymeRo.Base.VideoSource;

namespace cymeRo.WebCam
{
    internal sealed class ImmediateBuffer : FrameBuffer
    {
        private readonly byte[] data;

        public ImmediateBuffer(int dataSizeInBytes, VideoResolution videoResolution, VideoFormat videoFormat)
            : base(videoResolution, videoFormat)
        {
            this.data = new byte[dataSizeInBytes];
        }

        public override void Dispose()
        {
            // No need to do anything here...
        }

        public override void RegisterFrame(double timeStamp, IntPtr pBuffer, int bufferLen)
        {
            // When the incoming length exceeds the array, FillBuffer returns 0 and the event still
            // fires with a zero length.
            var actualLength = this.FillBuffer(this.data, pBuffer, bufferLen);
            var time = TimeStampToFrameTimeMs(timeStamp);
            var args = new FrameReadyArgs(this.data, actualLength, this.videoResolution, this.videoFormat, time);
            this.RaiseFrameReady(args);
        }
    }
}
