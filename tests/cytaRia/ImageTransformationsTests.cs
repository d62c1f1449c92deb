using System;
using System.Runtime.InteropServices;
using cytaRia.Imaging;
using Xunit;

namespace cymeRo.Tests.cytaRia
{
    public class ImageTransformationsTests
    {
        static byte[] Pinned(byte[] source, Action<IntPtr> action)
        {
            GCHandle handle = GCHandle.Alloc(source, GCHandleType.Pinned);
            try
            {
                action(handle.AddrOfPinnedObject());
            }
            finally
            {
                handle.Free();
            }
            return source;
        }

        [Fact]
        public void ImagesAreMirrored()
        {
            var bgr = new byte[6];
            Pinned(new byte[] { 1, 2, 3, 4, 5, 6 }, p => ImageTransformations.FlipHorizontalRgbOrBgr(p, bgr, 2, 1, 3));
            Assert.Equal(new byte[] { 4, 5, 6, 1, 2, 3 }, bgr);

            // Two pairs Y0 U0 Y1 V0 | Y2 U1 Y3 V1 become Y3 U1 Y2 V1 | Y1 U0 Y0 V0.
            var yuyv = new byte[8];
            ImageTransformations.FlipHorizontalYuyv(new byte[] { 10, 20, 11, 30, 12, 21, 13, 31 }, yuyv, 4, 1);
            Assert.Equal(new byte[] { 13, 21, 12, 31, 11, 20, 10, 30 }, yuyv);
        }

        [Fact]
        public unsafe void ImagesAreTurnedClockwise()
        {
            // 3x2 image of 2-byte pixels a b c / d e f becomes the 2x3 image d a / e b / f c.
            byte[] source = { 1, 0, 2, 0, 3, 0, 4, 0, 5, 0, 6, 0 };
            var target = new byte[12];
            fixed (byte* s = source, t = target)
            {
                ImageTransformations.Rotate90Right2BytesPerPixel(s, 3, 2, t);
            }
            Assert.Equal(new byte[] { 4, 0, 1, 0, 5, 0, 2, 0, 6, 0, 3, 0 }, target);
        }

        [Fact]
        public void YuyvImagesAreHalved()
        {
            // 4x2 image: only pixels 0 and 2 of the first row remain, with the first pair's U and V.
            var half = new byte[4];
            Pinned(new byte[] { 10, 20, 11, 30, 12, 21, 13, 31, 90, 91, 92, 93, 94, 95, 96, 97 }, p => ImageConverters.DownsampleYuyv(p, 4, 2, half));
            Assert.Equal(new byte[] { 10, 20, 12, 30 }, half);
        }
    }
}
