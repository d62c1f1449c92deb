using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using cytaRia.Imaging;
using Xunit;

namespace cymeRo.Tests.cytaRia
{
    public class ImageConvertersTests
    {
        [Fact]
        public void BgrAndRgbPixelsAreCopiedBetweenPixelSizes()
        {
            var bgr = new byte[6];
            ImageConverters.BgrToBgr(new byte[] { 1, 2, 3, 9, 4, 5, 6, 9 }, 4, 2, bgr, 3);
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6 }, bgr);

            var bgra = new byte[8];
            ImageConverters.RgbToBgr(new byte[] { 1, 2, 3, 4, 5, 6 }, 3, 2, bgra, 4);
            Assert.Equal(new byte[] { 3, 2, 1, 255, 6, 5, 4, 255 }, bgra);
        }

        [Fact]
        public void YuvImagesBecomeBgr()
        {
            // BT.601 video range: Y 81, U 90, V 240 is pure red; Y 16 black, Y 235 white.
            var bgr = new byte[6];
            ImageConverters.YuyvToBgr(new byte[] { 81, 90, 235, 240 }, 2, 1, bgr, 3);
            Assert.Equal(new byte[] { 0, 0, 255, 178, 179, 255 }, bgr);

            var bgra = new byte[16];
            ImageConverters.I420ToBgr(new byte[] { 16, 235, 235, 16, 128, 128 }, 2, 2, bgra, 4);
            Assert.Equal(new byte[] { 0, 0, 0, 255, 255, 255, 255, 255, 255, 255, 255, 255, 0, 0, 0, 255 }, bgra);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void BayerImagesAreDemosaiced(bool grbg)
        {
            // 4x4 mosaic: green 100 and blue 50 everywhere; red 100 in the first column of red
            // sites and 200 in the second.
            const int size = 4;
            var bayer = new byte[size * size];
            int redColumn = grbg ? 1 : 0;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    bool redRow = y % 2 == 0, redSiteColumn = x % 2 == redColumn;
                    bayer[y * size + x] = (byte)(redRow && redSiteColumn ? (x < 2 ? 100 : 200) : !redRow && !redSiteColumn ? 50 : 100);
                }
            }
            var bgr = new byte[size * size * 3];
            if (grbg)
            {
                ImageConverters.BayerGrbgToBgr(bayer, size, size, bgr, 3);
            }
            else
            {
                ImageConverters.BayerRggbToBgr(bayer, size, size, bgr, 3);
            }

            for (int i = 0; i < size * size; i++)
            {
                Assert.Equal(50, bgr[i * 3]);
                Assert.Equal(100, bgr[i * 3 + 1]);
            }
            // The green site between the two red sites of the first row takes their mean.
            int between = grbg ? 2 : 1;
            Assert.Equal(150, bgr[between * 3 + 2]);
        }

        [Fact]
        public void BayerTilesGatherEachSampleSiteAndComeBack()
        {
            byte[] bayer = Enumerable.Range(0, 16).Select(i => (byte)i).ToArray();
            var tile = new byte[16];
            ImageConverters.BayerToTile(bayer, 4, 4, tile);
            Assert.Equal(new byte[] { 0, 2, 1, 3, 8, 10, 9, 11, 4, 6, 5, 7, 12, 14, 13, 15 }, tile);

            var back = new byte[16];
            ImageConverters.BayerFromTile(tile, 4, 4, back);
            Assert.Equal(bayer, back);
        }

        [Fact]
        public void MjpegFramesGetTheStandardHuffmanTables()
        {
            // The JPEG encoder of System.Drawing (libjpeg under Mono) writes the standard tables.
            byte[] jpeg;
            var random = new Random(1);
            using (var bitmap = new Bitmap(16, 16, PixelFormat.Format24bppRgb))
            using (var stream = new MemoryStream())
            {
                for (int i = 0; i < 256; i++)
                {
                    bitmap.SetPixel(i % 16, i / 16, Color.FromArgb(random.Next(256), random.Next(256), random.Next(256)));
                }
                bitmap.Save(stream, ImageFormat.Jpeg);
                jpeg = stream.ToArray();
            }
            byte[] tables;
            int scan;
            byte[] mjpeg = WithoutHuffmanTables(jpeg, out tables, out scan);

            var target = new byte[mjpeg.Length + 1000];
            int length = Convert(mjpeg, target);

            Assert.Equal(mjpeg.Length + 420, length);
            // The tables go in where the scan started, after the 4 bytes of marker and length.
            Assert.Equal(new byte[] { 0xFF, 0xC4, 0x01, 0xA2 }, target.Skip(scan).Take(4).ToArray());
            Assert.Equal(tables, target.Skip(scan + 4).Take(416).ToArray());
            Assert.Equal(Pixels(jpeg), Pixels(target.Take(length).ToArray()));
            // A frame with its tables is copied as it is; one that doesn't fit gives 0.
            Assert.Equal(jpeg.Length, Convert(jpeg, target));
            Assert.Equal(jpeg, target.Take(jpeg.Length).ToArray());
            Assert.Equal(0, Convert(mjpeg, new byte[mjpeg.Length]));
        }

        static int Convert(byte[] frame, byte[] target)
        {
            GCHandle handle = GCHandle.Alloc(frame, GCHandleType.Pinned);
            try
            {
                return ImageConverters.MjpegToJpeg(handle.AddrOfPinnedObject(), frame.Length, target);
            }
            finally
            {
                handle.Free();
            }
        }

        /// <summary>
        /// The frame without its DHT segments; tables gets their contents without the headers, scan
        /// the offset of the start of scan in the result.
        /// </summary>
        static byte[] WithoutHuffmanTables(byte[] jpeg, out byte[] tables, out int scan)
        {
            var result = new MemoryStream();
            var removed = new MemoryStream();
            result.Write(jpeg, 0, 2);
            int i = 2;
            while (jpeg[i + 1] != 0xDA)
            {
                int segment = 2 + ((jpeg[i + 2] << 8) | jpeg[i + 3]);
                if (jpeg[i + 1] != 0xC4)
                {
                    result.Write(jpeg, i, segment);
                }
                else
                {
                    removed.Write(jpeg, i + 4, segment - 4);
                }
                i += segment;
            }
            tables = removed.ToArray();
            scan = (int)result.Length;
            result.Write(jpeg, i, jpeg.Length - i);
            return result.ToArray();
        }

        static int[] Pixels(byte[] jpeg)
        {
            using (var bitmap = new Bitmap(new MemoryStream(jpeg)))
            {
                return Enumerable.Range(0, 256).Select(i => bitmap.GetPixel(i % 16, i / 16).ToArgb()).ToArray();
            }
        }
    }
}
