/*
 * Decodes stored depth items at two bytes per pixel. The constructor parses the header and any
 * tail, sizes a one-frame scratch buffer, picks LZF or LZ4 from the type id and wraps it with the
 * frame size. It then replaces the header's background mean and max with decompressed copies. Both
 * DecodeItem overloads demand exactly one full frame and throw FileFormatException otherwise. The
 * ushort overload decompresses into the scratch buffer first, and that buffer is reused on every
 * call.
 */
using System;
using System.Linq;
using ellaZa.Format;
using ellaZa.Tools;

namespace ellaZa.Codecs.ImageLike.Depth
{
    public class DepthItemDecoder : IImageLikeItemDecoder
    {
        private readonly DepthItemHeader header;
        private readonly ImageLikeItemTail tail;
        private readonly IDataCompressor compressor;
        /// <summary>
        /// Holds exactly one frame, width × height × 2 bytes; its length is the size every decode
        /// must reach.
        /// </summary>
        private readonly byte[] buffer;

        public readonly CodecTypeId TypeId;

        public DepthItemDecoder(IItemHeaderReadonly rawItemHeader, IDataReadonly rawItemTail)
        {
            header = new DepthItemHeader();
            header.FromBinary(rawItemHeader.Data);

            tail = new ImageLikeItemTail();
            if ((rawItemTail.Data != null) &&
                (rawItemTail.Data.Length != 0))
            {
                tail.FromBinary(rawItemTail.Data);
            }

            buffer = new byte[header.ItemDataSizeInBytes];
            TypeId = (CodecTypeId)rawItemHeader.TypeId;
            // Plain and background-subtracted ids share a compressor; the id only changes
            // IsBackgroundSubtracted.
            switch (TypeId)
            {
                case CodecTypeId.DepthSubtractedBackgroundLzf:
                case CodecTypeId.DepthLzf:
                    compressor = new LZF();
                    break;

                case CodecTypeId.DepthSubtractedBackgroundLz4:
                case CodecTypeId.DepthLz4:
                    compressor = new LZ4();
                    break;

            }

            compressor = new FixedSizeDataCompressorWrapper(compressor, header.ItemDataSizeInBytes);

            // Must come last: it decodes through the wrapped compressor and sizes its copies from
            // buffer.
            DecodeBackground();
        }

        public IDepthItemHeaderReadonly Header => header;

        IImageLikeItemHeaderReadonly IImageLikeItemDecoder.Header => Header;

        public IImageLikeItemTailReadonly Tail => tail;

        public int DecodeItem(byte[] data, int offset, int length, ushort[] outBuffer)
        {
            var decompressedSize = compressor.Decompress(data, offset, length, buffer, buffer.Length);
            if (decompressedSize != buffer.Length)
            {
                throw new FileFormatException();
            }

            // BlockCopy counts bytes, so a 640 × 480 frame moves 614400 bytes into 307200 ushorts,
            // each built from two bytes in the machine's byte order; the return value is that
            // count of ushorts.
            Buffer.BlockCopy(buffer, 0, outBuffer, 0, decompressedSize);
            return decompressedSize / 2;
        }

        private void DecodeBackground()
        {
            header.Background = new BackgroundData(
                DecodeBackground(header.Background.Mean),
                DecodeBackground(header.Background.Max));
        }

        private byte[] DecodeBackground(byte[] data)
        {
            // A missing mean or max stays null instead of being decoded.
            if ((data == null) ||
                (data.Length == 0))
            {
                return null;
            }

            var outBuffer = new byte[buffer.Length];
            var decompressedSize = DecodeItem(data, 0, data.Length, outBuffer);
            if (decompressedSize != outBuffer.Length)
            {
                throw new FileFormatException();
            }

            return outBuffer;
        }

        public int DecodeItem(byte[] data, int offset, int length, byte[] outBuffer)
        {
            var decompressedSize = compressor.Decompress(data, offset, length, outBuffer, outBuffer.Length) ;
            // The frame size, rather than outBuffer's length, is the required output, so even a
            // larger outBuffer must receive exactly one frame.
            if (decompressedSize != buffer.Length)
            {
                throw new FileFormatException();
            }

            return decompressedSize;
        }

        public bool IsBackgroundSubtracted => 
            TypeId == CodecTypeId.DepthSubtractedBackgroundLzf ||
            TypeId == CodecTypeId.DepthSubtractedBackgroundLz4;

        public BitmapFormat BitmapFormat => BitmapFormat.Unknown;

        public BackgroundData Background => header.Background;

        public int ItemWidth => header.Width;

        public int ItemHeight => header.Height;

        public int ItemDataSizeInBytes => header.ItemDataSizeInBytes; 
    }
}
