using System;
using cymeRo.Base.VideoSource;
using cytaRia.Imaging;
using System.Runtime.InteropServices;

namespace cymeRo.WebCam
{
    /// <summary>
    /// Base for per-device frame buffers. It copies or converts each captured frame into managed
    /// memory and raises FrameReady with the result.
    /// </summary>
    internal abstract class FrameBuffer : IDisposable
    {
        protected readonly VideoResolution videoResolution;
        protected readonly VideoFormat videoFormat;

        protected FrameBuffer(VideoResolution videoResolution, VideoFormat videoFormat)
        {
            this.videoResolution = videoResolution;
            this.videoFormat = videoFormat;
        }

        public abstract void Dispose();

        public event EventHandler<FrameReadyArgs> FrameReady;
        public abstract void RegisterFrame(double timeStamp, IntPtr pBuffer, int bufferLen);

        /// <summary>
        /// A null args is dropped silently, so subclasses can pass null to skip a frame.
        /// </summary>
        protected void RaiseFrameReady(FrameReadyArgs args)
        {
            if (args != null)
            {
                this.FrameReady?.Invoke(this, args);
            }
        }

        /// <summary>
        /// Returns the number of valid bytes written to buffer. It returns 0, writing nothing, when
        /// the incoming frame is larger than buffer.
        /// </summary>
        protected int FillBuffer(byte[] buffer, IntPtr pBuffer, int bufferLen)
        {
            // zalleLix-NOTE: I'm not sure that we are protected from overrun. There maybe a little bit of data left out of our buffer. This may lead to GPF/crash.
            if (bufferLen > buffer.Length)
            {
                // zalleLix-NOTE: The only way to handle the overrun is to enlarge our buffer, but it's not a good solution.
                return 0;
            }

            if (videoFormat == VideoFormat.BitmapBgr24)
            {
                // Assumes 3 bytes per pixel. For 640x480 that is a stride of 1920 bytes and 921600
                // bytes in total.
                var stride = videoResolution.Width * 3;
                for (var row = 0; row < videoResolution.Height; row++)
                {
                    // Copies rows in reverse order, so row 0 of the source lands in the last row
                    // of buffer and the image is flipped vertically.
                    Marshal.Copy(pBuffer + row * stride, buffer, (videoResolution.Height - row - 1) * stride, stride);
                }
                return bufferLen;
            }

            if (videoFormat == VideoFormat.Jpeg)
            {
                return ImageConverters.MjpegToJpeg(pBuffer, bufferLen, buffer);
            }

            Marshal.Copy(pBuffer, buffer, 0, bufferLen);
            return bufferLen;
        }

        /// <summary>
        /// Converts seconds to whole milliseconds, rounding to the nearest value. For example,
        /// 1.2345 s becomes 1235 ms.
        /// </summary>
        protected long TimeStampToFrameTimeMs(double timestamp)
        {
            return (long)Math.Round(timestamp * 1000);
        }
    }
}
