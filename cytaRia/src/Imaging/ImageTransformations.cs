using System;

namespace cytaRia.Imaging
{
    /// <summary>
    /// Mirrors and rotations of packed images without row padding.
    /// </summary>
    public static class ImageTransformations
    {
        /// <summary>
        /// Mirrors left and right; each pixel is bytesPerPixel bytes, copied as they are.
        /// </summary>
        public static unsafe void FlipHorizontalRgbOrBgr(IntPtr source, byte[] target, int width, int height, int bytesPerPixel)
        {
            byte* s = (byte*)source;
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    byte* from = s + (y * width + width - 1 - x) * bytesPerPixel;
                    int to = (y * width + x) * bytesPerPixel;
                    for (int b = 0; b < bytesPerPixel; b++)
                    {
                        target[to + b] = from[b];
                    }
                }
            }
        }

        /// <summary>
        /// Mirrors a YUYV image left and right: the pairs of pixels swap places, and so do the two
        /// Y samples of each pair, which keep their U and V.
        /// </summary>
        public static unsafe void FlipHorizontalYuyv(IntPtr source, byte[] target, int width, int height)
        {
            byte* s = (byte*)source;
            int pairs = width / 2;
            for (int y = 0; y < height; y++)
            {
                for (int p = 0; p < pairs; p++)
                {
                    byte* from = s + (y * pairs + pairs - 1 - p) * 4;
                    int to = (y * pairs + p) * 4;
                    target[to] = from[2];
                    target[to + 1] = from[1];
                    target[to + 2] = from[0];
                    target[to + 3] = from[3];
                }
            }
        }

        public static unsafe void FlipHorizontalYuyv(byte[] source, byte[] target, int width, int height)
        {
            fixed (byte* s = source)
            {
                FlipHorizontalYuyv((IntPtr)s, target, width, height);
            }
        }

        /// <summary>
        /// Turns a width x height image of 2-byte pixels a quarter turn clockwise into a height x
        /// width image.
        /// </summary>
        public static unsafe void Rotate90Right2BytesPerPixel(void* source, int width, int height, byte* target)
        {
            Rotate90Right((byte*)source, width, height, target, 2);
        }

        public static unsafe void Rotate90Right3BytesPerPixel(void* source, int width, int height, byte* target)
        {
            Rotate90Right((byte*)source, width, height, target, 3);
        }

        static unsafe void Rotate90Right(byte* source, int width, int height, byte* target, int bytesPerPixel)
        {
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    // Source row y becomes target column height - 1 - y.
                    byte* from = source + (y * width + x) * bytesPerPixel;
                    byte* to = target + (x * height + height - 1 - y) * bytesPerPixel;
                    for (int b = 0; b < bytesPerPixel; b++)
                    {
                        to[b] = from[b];
                    }
                }
            }
        }
    }
}
