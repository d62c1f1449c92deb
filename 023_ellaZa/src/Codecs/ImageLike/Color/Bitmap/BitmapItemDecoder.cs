/*
 * Decodes one stored color bitmap item. The constructor parses the raw header and, when present,
 * the tail, then picks a decompressor from the item's type id and wraps it with the header's frame
 * size. DecodeItem only delegates to that wrapper, and the remaining properties read the parsed
 * header.
 */
using ellaZa.Format;
using ellaZa.Tools;

namespace ellaZa.Codecs.ImageLike.Color.Bitmap
{
    public class BitmapItemDecoder : IImageLikeItemDecoder
    {
        private readonly BitmapItemHeader header;
        private readonly ImageLikeItemTail tail;
        private readonly IDataCompressor compressor;
        public readonly CodecTypeId TypeId;

        public BitmapItemDecoder(IItemHeaderReadonly rawItemHeader, IDataReadonly rawItemTail)
        {
            header = new BitmapItemHeader();
            header.FromBinary(rawItemHeader.Data);

            tail = new ImageLikeItemTail();
            // An absent or empty tail is skipped, leaving every tail value at its default.
            if ((rawItemTail.Data != null) &&
                (rawItemTail.Data.Length > 0))
            {
                tail.FromBinary(rawItemTail.Data);
            }

            TypeId = (CodecTypeId) rawItemHeader.TypeId;
            // Only the two background-subtracted ids select LZF or LZ4; any other id gets the
            // pass-through compressor.
            switch (TypeId)
            {
                case CodecTypeId.BitmapSubtractedBackgroundLzf:
                    compressor = new LZF();
                    break;

                case CodecTypeId.BitmapSubtractedBackgroundLz4:
                    compressor = new LZ4();
                    break;

                default:
                    compressor = new DummyCompressor();
                    break;
            }

            // Applied after the switch so each choice is bound to width × height × bytes per pixel
            // from the header.
            compressor = new FixedSizeDataCompressorWrapper(compressor, header.ItemDataSizeInBytes);
        }

        public IBitmapItemHeaderReadonly Header => header;

        IImageLikeItemHeaderReadonly IImageLikeItemDecoder.Header => Header;

        public IImageLikeItemTailReadonly Tail => tail;

        public int DecodeItem(byte[] data, int offset, int length, byte[] outBuffer)
        {
            // outBuffer's full length is offered as the output limit.
            return compressor.Decompress(data, offset, length, outBuffer, outBuffer.Length);
        }

        public bool IsBackgroundSubtracted =>
            TypeId == CodecTypeId.BitmapSubtractedBackgroundLzf ||
            TypeId == CodecTypeId.BitmapSubtractedBackgroundLz4;

        public BitmapFormat BitmapFormat => header.BitmapFormat;

        public BackgroundData Background => header.Background;

        public int ItemWidth => header.Width;

        public int ItemHeight => header.Height;

        public int ItemDataSizeInBytes => header.ItemDataSizeInBytes; 
    }
}
