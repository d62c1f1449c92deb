using System;
using System.Runtime.InteropServices;

namespace cytaRia.Imaging
{
    /// <summary>
    /// Converts camera pixel formats to BGR. Outputs of 4 bytes per pixel get an opaque alpha (255)
    /// in the fourth byte. YUV is read as ITU-R BT.601 with video range (Y 16..235).
    /// </summary>
    public static class ImageConverters
    {
        /// <summary>
        /// Copies the blue, green and red bytes of each pixel between pixel sizes (3 or 4 bytes).
        /// </summary>
        public static void BgrToBgr(byte[] source, int sourceBytesPerPixel, int pixelCount, byte[] target, int targetBytesPerPixel)
        {
            Copy(source, sourceBytesPerPixel, pixelCount, target, targetBytesPerPixel, false);
        }

        /// <summary>
        /// Like <see cref="BgrToBgr"/>, but the source holds red first, so red and blue swap.
        /// </summary>
        public static void RgbToBgr(byte[] source, int sourceBytesPerPixel, int pixelCount, byte[] target, int targetBytesPerPixel)
        {
            Copy(source, sourceBytesPerPixel, pixelCount, target, targetBytesPerPixel, true);
        }

        /// <summary>
        /// YUYV (YUY2): each 4 bytes Y0 U Y1 V hold two pixels that share U and V.
        /// </summary>
        public static void YuyvToBgr(byte[] source, int width, int height, byte[] target, int targetBytesPerPixel)
        {
            for (int i = 0; i < width * height; i += 2)
            {
                int u = source[i * 2 + 1], v = source[i * 2 + 3];
                YuvToBgr(source[i * 2], u, v, target, i * targetBytesPerPixel, targetBytesPerPixel);
                YuvToBgr(source[i * 2 + 2], u, v, target, (i + 1) * targetBytesPerPixel, targetBytesPerPixel);
            }
        }

        /// <summary>
        /// I420: the Y plane, then the U and V planes at half width and half height.
        /// </summary>
        public static void I420ToBgr(byte[] source, int width, int height, byte[] target, int targetBytesPerPixel)
        {
            int uPlane = width * height, vPlane = uPlane + (width / 2) * (height / 2);
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int chroma = (y / 2) * (width / 2) + x / 2;
                    YuvToBgr(source[y * width + x], source[uPlane + chroma], source[vPlane + chroma], target, (y * width + x) * targetBytesPerPixel, targetBytesPerPixel);
                }
            }
        }

        /// <summary>
        /// Halves width and height of a YUYV image by taking every second pixel of every second row.
        /// </summary>
        public static unsafe void DownsampleYuyv(IntPtr source, int width, int height, byte[] target)
        {
            byte* s = (byte*)source;
            int t = 0;
            for (int y = 0; y < height; y += 2)
            {
                byte* row = s + y * width * 2;
                for (int x = 0; x + 3 < width; x += 4)
                {
                    // Pixels x and x + 2 become one output pair; U and V come from the first one's pair.
                    target[t++] = row[x * 2];
                    target[t++] = row[x * 2 + 1];
                    target[t++] = row[x * 2 + 4];
                    target[t++] = row[x * 2 + 3];
                }
            }
        }

        /// <summary>
        /// Bilinear demosaicing of an 8-bit Bayer image whose rows start red, green (RGGB).
        /// </summary>
        public static void BayerRggbToBgr(byte[] source, int width, int height, byte[] target, int targetBytesPerPixel)
        {
            Demosaic(source, width, height, target, targetBytesPerPixel, 0);
        }

        /// <summary>
        /// As <see cref="BayerRggbToBgr"/> for rows that start green, red (GRBG).
        /// </summary>
        public static void BayerGrbgToBgr(byte[] source, int width, int height, byte[] target, int targetBytesPerPixel)
        {
            Demosaic(source, width, height, target, targetBytesPerPixel, 1);
        }

        /// <summary>
        /// Gathers the four sample sites of each 2x2 Bayer cell into four quarter images, so each
        /// quarter holds one colour and compresses as a smooth grey image. Top left holds the
        /// samples of even rows and even columns, top right even rows and odd columns, bottom left
        /// odd rows and even columns, bottom right odd rows and odd columns.
        /// </summary>
        public static void BayerToTile(byte[] bayer, int width, int height, byte[] tile)
        {
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    tile[TilePosition(x, y, width, height)] = bayer[y * width + x];
                }
            }
        }

        /// <summary>
        /// Undoes <see cref="BayerToTile"/>.
        /// </summary>
        public static void BayerFromTile(byte[] tile, int width, int height, byte[] bayer)
        {
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    bayer[y * width + x] = tile[TilePosition(x, y, width, height)];
                }
            }
        }

        /// <summary>
        /// Copies a Motion JPEG frame into target as a complete JPEG: such frames usually leave out
        /// the Huffman tables, and then the standard ones (ITU-T T.81, K.3) are put in before the
        /// start of scan. Returns the bytes written, or 0 when they don't fit into target.
        /// </summary>
        public static int MjpegToJpeg(IntPtr source, int length, byte[] target)
        {
            var frame = new byte[length];
            Marshal.Copy(source, frame, 0, length);
            int scan = FindStartOfScanWithoutHuffmanTables(frame);
            int total = scan < 0 ? length : length + StandardHuffmanTables.Length;
            if (total > target.Length)
            {
                return 0;
            }
            if (scan < 0)
            {
                Buffer.BlockCopy(frame, 0, target, 0, length);
            }
            else
            {
                Buffer.BlockCopy(frame, 0, target, 0, scan);
                Buffer.BlockCopy(StandardHuffmanTables, 0, target, scan, StandardHuffmanTables.Length);
                Buffer.BlockCopy(frame, scan, target, scan + StandardHuffmanTables.Length, length - scan);
            }
            return total;
        }

        static void Copy(byte[] source, int sourceBytesPerPixel, int pixelCount, byte[] target, int targetBytesPerPixel, bool swapRedAndBlue)
        {
            int first = swapRedAndBlue ? 2 : 0;
            for (int i = 0, s = 0, t = 0; i < pixelCount; i++, s += sourceBytesPerPixel, t += targetBytesPerPixel)
            {
                target[t] = source[s + first];
                target[t + 1] = source[s + 1];
                target[t + 2] = source[s + 2 - first];
                if (targetBytesPerPixel == 4)
                {
                    target[t + 3] = 255;
                }
            }
        }

        static void YuvToBgr(int y, int u, int v, byte[] target, int offset, int targetBytesPerPixel)
        {
            int c = 298 * (y - 16) + 128, d = u - 128, e = v - 128;
            target[offset] = Clamp((c + 516 * d) >> 8);
            target[offset + 1] = Clamp((c - 100 * d - 208 * e) >> 8);
            target[offset + 2] = Clamp((c + 409 * e) >> 8);
            if (targetBytesPerPixel == 4)
            {
                target[offset + 3] = 255;
            }
        }

        static byte Clamp(int value)
        {
            return (byte)(value < 0 ? 0 : value > 255 ? 255 : value);
        }

        /// <param name="redColumn">The column (0 or 1) of the red site in even rows; blue sits in odd rows, in the other column.</param>
        static void Demosaic(byte[] source, int width, int height, byte[] target, int targetBytesPerPixel, int redColumn)
        {
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int here = source[y * width + x];
                    int cross = (Sample(source, width, height, x - 1, y) + Sample(source, width, height, x + 1, y)
                        + Sample(source, width, height, x, y - 1) + Sample(source, width, height, x, y + 1) + 2) / 4;
                    int diagonal = (Sample(source, width, height, x - 1, y - 1) + Sample(source, width, height, x + 1, y - 1)
                        + Sample(source, width, height, x - 1, y + 1) + Sample(source, width, height, x + 1, y + 1) + 2) / 4;
                    int horizontal = (Sample(source, width, height, x - 1, y) + Sample(source, width, height, x + 1, y) + 1) / 2;
                    int vertical = (Sample(source, width, height, x, y - 1) + Sample(source, width, height, x, y + 1) + 1) / 2;
                    bool redRow = (y & 1) == 0, redColumnHere = (x & 1) == redColumn;
                    int red, green, blue;
                    if (redRow && redColumnHere)
                    {
                        red = here; green = cross; blue = diagonal;
                    }
                    else if (!redRow && !redColumnHere)
                    {
                        blue = here; green = cross; red = diagonal;
                    }
                    else if (redRow)
                    {
                        green = here; red = horizontal; blue = vertical;
                    }
                    else
                    {
                        green = here; blue = horizontal; red = vertical;
                    }
                    int t = (y * width + x) * targetBytesPerPixel;
                    target[t] = (byte)blue;
                    target[t + 1] = (byte)green;
                    target[t + 2] = (byte)red;
                    if (targetBytesPerPixel == 4)
                    {
                        target[t + 3] = 255;
                    }
                }
            }
        }

        /// <summary>
        /// The sample at (x, y), mirrored at the edges, which keeps the colour of the site.
        /// </summary>
        static int Sample(byte[] source, int width, int height, int x, int y)
        {
            x = x < 0 ? -x : x >= width ? 2 * width - 2 - x : x;
            y = y < 0 ? -y : y >= height ? 2 * height - 2 - y : y;
            return source[y * width + x];
        }

        static int TilePosition(int x, int y, int width, int height)
        {
            int halfWidth = width / 2, halfHeight = height / 2;
            return ((y & 1) * halfHeight + y / 2) * width + (x & 1) * halfWidth + x / 2;
        }

        /// <summary>
        /// The offset of the start-of-scan marker when no Huffman table comes before it; -1 when
        /// the frame has its tables or is no JPEG.
        /// </summary>
        static int FindStartOfScanWithoutHuffmanTables(byte[] frame)
        {
            if (frame.Length < 4 || frame[0] != 0xFF || frame[1] != 0xD8)
            {
                return -1;
            }
            int i = 2;
            while (i + 3 < frame.Length && frame[i] == 0xFF)
            {
                byte marker = frame[i + 1];
                if (marker == 0xC4)
                {
                    return -1;
                }
                if (marker == 0xDA)
                {
                    return i;
                }
                i += 2 + ((frame[i + 2] << 8) | frame[i + 3]);
            }
            return -1;
        }

        /// <summary>
        /// DHT segment with the four tables of ITU-T T.81 Annex K.3: luminance DC (class 0, id 0),
        /// luminance AC (1, 0), chrominance DC (0, 1), chrominance AC (1, 1).
        /// </summary>
        static readonly byte[] StandardHuffmanTables = {
            0xFF, 0xC4, 0x01, 0xA2,
            0x00, 0, 1, 5, 1, 1, 1, 1, 1, 1, 0, 0, 0, 0, 0, 0, 0,
            0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11,
            0x10, 0, 2, 1, 3, 3, 2, 4, 3, 5, 5, 4, 4, 0, 0, 1, 0x7D,
            0x01, 0x02, 0x03, 0x00, 0x04, 0x11, 0x05, 0x12, 0x21, 0x31, 0x41, 0x06, 0x13, 0x51, 0x61, 0x07,
            0x22, 0x71, 0x14, 0x32, 0x81, 0x91, 0xA1, 0x08, 0x23, 0x42, 0xB1, 0xC1, 0x15, 0x52, 0xD1, 0xF0,
            0x24, 0x33, 0x62, 0x72, 0x82, 0x09, 0x0A, 0x16, 0x17, 0x18, 0x19, 0x1A, 0x25, 0x26, 0x27, 0x28,
            0x29, 0x2A, 0x34, 0x35, 0x36, 0x37, 0x38, 0x39, 0x3A, 0x43, 0x44, 0x45, 0x46, 0x47, 0x48, 0x49,
            0x4A, 0x53, 0x54, 0x55, 0x56, 0x57, 0x58, 0x59, 0x5A, 0x63, 0x64, 0x65, 0x66, 0x67, 0x68, 0x69,
            0x6A, 0x73, 0x74, 0x75, 0x76, 0x77, 0x78, 0x79, 0x7A, 0x83, 0x84, 0x85, 0x86, 0x87, 0x88, 0x89,
            0x8A, 0x92, 0x93, 0x94, 0x95, 0x96, 0x97, 0x98, 0x99, 0x9A, 0xA2, 0xA3, 0xA4, 0xA5, 0xA6, 0xA7,
            0xA8, 0xA9, 0xAA, 0xB2, 0xB3, 0xB4, 0xB5, 0xB6, 0xB7, 0xB8, 0xB9, 0xBA, 0xC2, 0xC3, 0xC4, 0xC5,
            0xC6, 0xC7, 0xC8, 0xC9, 0xCA, 0xD2, 0xD3, 0xD4, 0xD5, 0xD6, 0xD7, 0xD8, 0xD9, 0xDA, 0xE1, 0xE2,
            0xE3, 0xE4, 0xE5, 0xE6, 0xE7, 0xE8, 0xE9, 0xEA, 0xF1, 0xF2, 0xF3, 0xF4, 0xF5, 0xF6, 0xF7, 0xF8,
            0xF9, 0xFA,
            0x01, 0, 3, 1, 1, 1, 1, 1, 1, 1, 1, 1, 0, 0, 0, 0, 0,
            0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11,
            0x11, 0, 2, 1, 2, 4, 4, 3, 4, 7, 5, 4, 4, 0, 1, 2, 0x77,
            0x00, 0x01, 0x02, 0x03, 0x11, 0x04, 0x05, 0x21, 0x31, 0x06, 0x12, 0x41, 0x51, 0x07, 0x61, 0x71,
            0x13, 0x22, 0x32, 0x81, 0x08, 0x14, 0x42, 0x91, 0xA1, 0xB1, 0xC1, 0x09, 0x23, 0x33, 0x52, 0xF0,
            0x15, 0x62, 0x72, 0xD1, 0x0A, 0x16, 0x24, 0x34, 0xE1, 0x25, 0xF1, 0x17, 0x18, 0x19, 0x1A, 0x26,
            0x27, 0x28, 0x29, 0x2A, 0x35, 0x36, 0x37, 0x38, 0x39, 0x3A, 0x43, 0x44, 0x45, 0x46, 0x47, 0x48,
            0x49, 0x4A, 0x53, 0x54, 0x55, 0x56, 0x57, 0x58, 0x59, 0x5A, 0x63, 0x64, 0x65, 0x66, 0x67, 0x68,
            0x69, 0x6A, 0x73, 0x74, 0x75, 0x76, 0x77, 0x78, 0x79, 0x7A, 0x82, 0x83, 0x84, 0x85, 0x86, 0x87,
            0x88, 0x89, 0x8A, 0x92, 0x93, 0x94, 0x95, 0x96, 0x97, 0x98, 0x99, 0x9A, 0xA2, 0xA3, 0xA4, 0xA5,
            0xA6, 0xA7, 0xA8, 0xA9, 0xAA, 0xB2, 0xB3, 0xB4, 0xB5, 0xB6, 0xB7, 0xB8, 0xB9, 0xBA, 0xC2, 0xC3,
            0xC4, 0xC5, 0xC6, 0xC7, 0xC8, 0xC9, 0xCA, 0xD2, 0xD3, 0xD4, 0xD5, 0xD6, 0xD7, 0xD8, 0xD9, 0xDA,
            0xE2, 0xE3, 0xE4, 0xE5, 0xE6, 0xE7, 0xE8, 0xE9, 0xEA, 0xF2, 0xF3, 0xF4, 0xF5, 0xF6, 0xF7, 0xF8,
            0xF9, 0xFA
        };
    }
}
