/*
 * Requires every IJpegDecompressorFactory.Create implementation to return a non-null decompressor
 * for any requested bitmap format, so callers need not check it.
 */
using System;
using System.Diagnostics.Contracts;

namespace ellaZa.Codecs.ImageLike.Color.Contracts
{
    [ContractClassFor(typeof(IJpegDecompressorFactory))]
    abstract class JpegDecompressorFactoryContract : IJpegDecompressorFactory
    {
        public IJpegDecompressor Create(BitmapFormat bitmapFormat)
        {
            Contract.Ensures(Contract.Result<IJpegDecompressor>() != null);

            throw new NotImplementedException();
        }
    }
}
