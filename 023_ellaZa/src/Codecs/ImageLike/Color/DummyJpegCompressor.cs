/*
 * Satisfies the JPEG compressor contract by copying the raw bytes unchanged, ignoring info and
 * quality.
 */
using System;

namespace ellaZa.Codecs.ImageLike.Color
{
    class DummyJpegCompressor : IJpegCompressor
    {
        public int Compress(byte[] image, int length, BitmapInfo info, int quality,
            byte[] outBuffer)
        {
            // Throws if outBuffer holds fewer than length bytes.
            Buffer.BlockCopy(image, 0, outBuffer, 0, length);
            return length;
        }
    }
}
