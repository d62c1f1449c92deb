/*
 * Code Contracts classes tied to ItemConverterBase and IItemConverter through ContractClassFor.
 * Their bodies only return default values or do nothing so the code compiles, and as written none
 * of them states a precondition or postcondition.
 */
using ellaZa.Background;
using ellaZa.Codecs.ImageLike;
using ellaZa.Compression;
using ellaZa.Contracts;
using ellaZa.Format;

namespace ellaZa.Migration.Contracts
{
    /// <summary>
    /// The attribute links this class to the abstract base. Its overrides are placeholders whose
    /// return values are never used as converter behaviour.
    /// </summary>
    [global::System.Diagnostics.Contracts.ContractClassFor(typeof (ItemConverterBase))]
    internal abstract class ItemConverterBaseContracts : ItemConverterBase
    {
        /// <summary>
        /// The private constructor passes an empty rectangle, zero stride and a zero-length buffer,
        /// so no other class can derive from this one.
        /// </summary>
        private ItemConverterBaseContracts() : base(Rect.Empty, 0, 0, default(CompressionOptions))
        {
        }

        protected override IBackgroundAccumulator CreateBackgroundAccumulator()
        {
            return null;
        }

        protected override IImageLikeItemEncoder CreateEncoder(BackgroundData background)
        {
            return null;
        }

        protected override void ExtractItemData(byte[] frameData)
        {
        }
    }

    /// <summary>
    /// Mirrors every IItemConverter member with stub bodies returning null, zero or the type
    /// default.
    /// </summary>
    [global::System.Diagnostics.Contracts.ContractClassFor(typeof (IItemConverter))]
    internal abstract class ItemConverterContracts : IItemConverter
    {
        public TrackKind TrackKind
        {
            get { return default(TrackKind); }
        }

        public ItemHeader EncodedHeader
        {
            get { return default(ItemHeader); }
        }

        public ItemTail EncodedTail
        {
            get { return default(ItemTail); }
        }

        public byte[] EncodedFrameData
        {
            get { return null; }
        }

        public int EncodeFrame(byte[] frameData)
        {
            return 0;
        }

        public void AccumulateBackground(byte[] frameData)
        {
        }
    }
}
