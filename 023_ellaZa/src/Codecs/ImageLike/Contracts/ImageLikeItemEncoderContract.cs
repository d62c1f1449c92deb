/*
 * Attaches Code Contracts rules to IImageLikeItemEncoder.EncodeItem: both buffers non-null, a
 * non-negative length and a non-negative size back; the properties carry no rules.
 */
using System;
using System.Diagnostics.Contracts;
using ellaZa.Format;

namespace ellaZa.Codecs.ImageLike.Contracts
{
    [ContractClassFor(typeof(IImageLikeItemEncoder))]
    abstract class ImageLikeItemEncoderContract : IImageLikeItemEncoder
    {
        public ImageLikeItemTail Tail => throw new NotImplementedException();

        public bool IsIdentical => throw new NotImplementedException();

        public TrackKind TrackKind => throw new NotImplementedException();

        public ItemHeader EncodedHeader => throw new NotImplementedException();

        public ItemTail EncodedTail => throw new NotImplementedException();

        public int EncodeItem(byte[] data, int length, byte[] outBuffer)
        {
            // There is no offset parameter, so implementations read data from its start, as
            // BitmapItemEncoder and DepthItemEncoder do.
            Contract.Requires<ArgumentNullException>(outBuffer != null);
            Contract.Requires<ArgumentNullException>(data != null);
            Contract.Requires<ArgumentOutOfRangeException>(length >= 0);
            Contract.Ensures(Contract.Result<int>() >= 0);

            throw new NotImplementedException();
        }
    }
}
