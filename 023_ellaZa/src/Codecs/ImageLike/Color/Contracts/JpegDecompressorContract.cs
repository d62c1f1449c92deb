/*
 * Attaches Code Contracts rules to IJpegDecompressor.Decompress: non-null buffers, a non-negative
 * length, an offset inside data and a non-negative byte count back.
 */
using System;
using System.Diagnostics.Contracts;

namespace ellaZa.Codecs.ImageLike.Color.Contracts
{
    [ContractClassFor(typeof(IJpegDecompressor))]
    abstract class JpegDecompressorContract : IJpegDecompressor
    {
        public BitmapFormat OutputFormat { get { throw new NotImplementedException(); } }

        public int Decompress(byte[] data, int offset, int length, byte[] outBuffer, out BitmapInfo bitmapInfo)
        {
            Contract.Requires<ArgumentNullException>(outBuffer != null);
            Contract.Requires<ArgumentNullException>(data != null);
            Contract.Requires<ArgumentOutOfRangeException>(length >= 0);
            Contract.Requires<ArgumentOutOfRangeException>(offset >= 0);
            // Because offset must be below data.Length, an empty data array is rejected even when
            // length is 0.
            Contract.Requires<ArgumentOutOfRangeException>(offset < data.Length);
            Contract.Ensures(Contract.Result<int>() >= 0);

            throw new NotImplementedException();
        }
    }
}
