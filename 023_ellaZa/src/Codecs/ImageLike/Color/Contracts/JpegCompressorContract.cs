/*
 * Attaches Code Contracts rules to IJpegCompressor: inputs must be non-null and lengths
 * non-negative, returned byte counts must be non-negative, and GetBufferForCompression must return
 * a non-zero pointer.
 */
using System;
using System.Diagnostics.Contracts;

namespace ellaZa.Codecs.ImageLike.Color.Contracts
{
    [ContractClassFor(typeof(IJpegCompressor))]
    abstract class JpegCompressorContract : IJpegCompressor
    {
        public int Compress(byte[] image, int length, BitmapInfo info, int quality, byte[] outBuffer)
        {
            Contract.Requires<ArgumentNullException>(outBuffer != null);
            Contract.Requires<ArgumentNullException>(image != null);
            Contract.Requires<ArgumentOutOfRangeException>(length >= 0);
            Contract.Ensures(Contract.Result<int>() >= 0);

            // The throw only gives the method a body; the Requires and Ensures calls above are
            // what the contract tools apply to implementations.
            throw new NotImplementedException();
        }

        public IntPtr GetBufferForCompression(BitmapInfo info)
        {
            // ImageSizeInBytes is width × height × bytes per pixel, so with a positive
            // bytes-per-pixel a single negative dimension fails here.
            Contract.Requires<ArgumentOutOfRangeException>(info.ImageSizeInBytes >= 0);
            Contract.Ensures(Contract.Result<IntPtr>() != IntPtr.Zero);

            throw new NotImplementedException();
        }

        public int CompressBuffer(int quality, byte[] outBuffer)
        {
            Contract.Requires<ArgumentNullException>(outBuffer != null);
            Contract.Ensures(Contract.Result<int>() >= 0);

            throw new NotImplementedException();
        }
    }
}
