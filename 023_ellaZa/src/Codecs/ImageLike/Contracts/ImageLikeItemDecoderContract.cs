/*
 * Attaches Code Contracts rules to IImageLikeItemDecoder. Its properties carry no rules, while
 * DecodeItem needs non-null buffers, a non-negative length and an offset inside data, and must
 * report a non-negative size.
 */
using System;
using System.Diagnostics.Contracts;

namespace ellaZa.Codecs.ImageLike.Contracts
{
    [ContractClassFor(typeof(IImageLikeItemDecoder))]
    abstract class ImageLikeItemDecoderContract : IImageLikeItemDecoder
    {
        /// <summary>
        /// Property bodies only throw; they exist so the abstract class implements the interface.
        /// </summary>
        public BitmapFormat BitmapFormat => throw new NotImplementedException();

        public bool IsBackgroundSubtracted => throw new NotImplementedException();

        public BackgroundData Background => throw new NotImplementedException();

        public int ItemWidth => throw new NotImplementedException();

        public int ItemHeight => throw new NotImplementedException();

        public int ItemDataSizeInBytes => throw new NotImplementedException();

        public IImageLikeItemHeaderReadonly Header => throw new NotImplementedException();

        public IImageLikeItemTailReadonly Tail => throw new NotImplementedException();

        public int DecodeItem(byte[] data, int offset, int length, byte[] outBuffer)
        {
            Contract.Requires<ArgumentNullException>(outBuffer != null);
            Contract.Requires<ArgumentNullException>(data != null);
            Contract.Requires<ArgumentOutOfRangeException>(length >= 0);
            Contract.Requires<ArgumentOutOfRangeException>(offset >= 0);
            // An empty data array fails this check even with length 0, since no offset is below 0.
            Contract.Requires<ArgumentOutOfRangeException>(offset < data.Length);
            Contract.Ensures(Contract.Result<int>() >= 0);

            throw new NotImplementedException();
        }
    }
}
