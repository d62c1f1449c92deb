using System;
using cymeRo.Base.VideoSource;

namespace cymeRo.KinectSdk
{
    /**
     * Some formats as given by the Kinect SDK do not directly correspond to the targeted formats. Pre-processing
     * converts source frame buffers retrieved through Kinect SDK into data that conforms to expected target format.
     */
    internal static class ImagePreprocessing
    {
        /// <summary>
        /// Converts Kinect depth format into the standard Z16 format, i.e. 2 bytes for each pixel.
        /// Rows are written mirrored.
        /// </summary>
        public static unsafe void PreprocessDepth(IntPtr src, byte[] dst, VideoResolution resolution, int playerIndexBitmaskWidth)
        {
            // Each source pixel is a packed 32-bit value, so the pointer arithmetic below works in
            // 16-bit halves: two halves per pixel.
            int w = resolution.Width;
            int stride = w << 2;    // number of 16-bit words to shift the src pointer to the end of the next row
            // Width must be even, or the last pixel of each row is skipped and the next row starts
            // at the wrong place.
            int span = w >> 1;      // two pixels per iteration

            // Extract 16-bit depth data from packed src

            int* s = (int*)src.ToPointer();

            fixed (byte* d = dst)
            {
                // start at the upper 16 bits (depth) of the last pixel in the row; lower bits hold player info

                ushort* p = (ushort*)((byte*)(s + resolution.Width - 1) + 2);
                ushort* q = (ushort*)d;

                // The loop moves p back by 2*w halves (one row); adding 4*w halves then lands on
                // the last pixel of the following row.
                for (int r = resolution.Height; r > 0; r--)
                {
                    for (int c = span; c > 0; c--)
                    {
                        *q++ = *p;
                        p -= 2;         // previous pixel
                        *q++ = *p;
                        p -= 2;         // previous pixel
                    }

                    // For w = 640, p moves back 1280 halves over the row and forward 2560 halves
                    // here.
                    p += stride;
                }
            }
        }

        /// <summary>
        /// Copies pairs of bytes of each row in reverse order, advancing the source by two rows
        /// after each target row.
        /// </summary>
        public static unsafe void PreprocessBayer(IntPtr src, byte[] dst, VideoResolution resolution)
        {
            int w = resolution.Width;
            // For w = 640 this gives 320 byte pairs per row; the two bytes inside each pair keep
            // their order and only the pairs are reversed.
            int span = w / 2;      // we process two bytes at a time

            byte* s = (byte*)src.ToPointer(); // byte (raw bayer) source

            fixed (byte* d = dst)
            {
                // Starts at the last byte pair of the first row.
                ushort* p = (ushort*)(s + w - 2);
                ushort* q = (ushort*)d;

                for (int r = resolution.Height; r > 0; r--)
                {
                    for (int c = span; c > 0; c--)
                    {
                        *q++ = *p--;
                    }

                    // Moves back w bytes over the row, then forward w halves (2*w bytes), so the
                    // net step is one row.
                    p += w;
                }
            }
        }
    }
}
