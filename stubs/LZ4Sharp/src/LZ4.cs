// Stand-in for the LZ4Sharp library (not served by any registry): the factories, compressor and decompressor that
// cymeRo calls, handing raw LZ4 blocks on to K4os.Compression.LZ4.
namespace LZ4Sharp
{
    using System;
    using K4os.Compression.LZ4;

    public interface ILZ4Compressor
    {
        int CalculateMaxCompressedLength(int uncompressedLength);
        byte[] Compress(byte[] source);
        int Compress(byte[] source, int sourceOffset, int count, byte[] destination, int destinationOffset);
    }

    public interface ILZ4Decompressor
    {
        /// <summary>Decodes the whole block into decompressed; returns the decoded length.</summary>
        int Decompress(byte[] compressed, byte[] decompressed);
        /// <summary>Decodes count compressed bytes; returns the decoded length.</summary>
        int Decompress(byte[] compressed, int compressedOffset, byte[] decompressed, int decompressedOffset, int count);
    }

    public static class LZ4CompressorFactory
    {
        public static ILZ4Compressor CreateNew()
        {
            return new Compressor();
        }

        private sealed class Compressor : ILZ4Compressor
        {
            public int CalculateMaxCompressedLength(int uncompressedLength)
            {
                return LZ4Codec.MaximumOutputSize(uncompressedLength);
            }

            public byte[] Compress(byte[] source)
            {
                var buffer = new byte[CalculateMaxCompressedLength(source.Length)];
                int length = Compress(source, 0, source.Length, buffer, 0);
                Array.Resize(ref buffer, length);
                return buffer;
            }

            public int Compress(byte[] source, int sourceOffset, int count, byte[] destination, int destinationOffset)
            {
                return LZ4Codec.Encode(source, sourceOffset, count, destination, destinationOffset, destination.Length - destinationOffset);
            }
        }
    }

    public static class LZ4DecompressorFactory
    {
        public static ILZ4Decompressor CreateNew()
        {
            return new Decompressor();
        }

        private sealed class Decompressor : ILZ4Decompressor
        {
            public int Decompress(byte[] compressed, byte[] decompressed)
            {
                return Decompress(compressed, 0, decompressed, 0, compressed.Length);
            }

            public int Decompress(byte[] compressed, int compressedOffset, byte[] decompressed, int decompressedOffset, int count)
            {
                return LZ4Codec.Decode(compressed, compressedOffset, count, decompressed, decompressedOffset, decompressed.Length - decompressedOffset);
            }
        }
    }
}
