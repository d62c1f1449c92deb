/*
 * Requires every IJpegCompressorFactory.Create implementation to return a non-null compressor, so
 * callers need not check its result.
 */
using System;
using System.Diagnostics.Contracts;

namespace ellaZa.Codecs.ImageLike.Color.Contracts
{
    [ContractClassFor(typeof(IJpegCompressorFactory))]
    abstract class JpegCompressorFactoryContract : IJpegCompressorFactory
    {
        public IJpegCompressor Create()
        {
            Contract.Ensures(Contract.Result<IJpegCompressor>() != null);

            throw new NotImplementedException();
        }
    }
}
