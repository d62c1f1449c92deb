/*
 * Encodes depth items with LZ4 under a plain or background-subtracted depth id. Frames are
 * compressed straight into the caller's buffer. Reading EncodedHeader compresses the header's
 * background mean and max frames, serializes the header with them, and then restores the
 * uncompressed background. DepthItemDecoder decompresses that background again after parsing.
 */
using System.Linq;
using zalleLixDepthSensorCalibration;
using ellaZa.Format;
using ellaZa.Tools;

namespace ellaZa.Codecs.ImageLike.Depth
{
    public class DepthItemEncoder : IImageLikeItemEncoder
    {
        private readonly DepthItemHeader header;
        private readonly IDeviceDescriptor deviceDescr;
        private readonly byte[] buffer;
        /// <summary>
        /// LZ4 regardless of typeId; the decoder maps both depth LZ4 ids back to LZ4.
        /// </summary>
        private readonly IDataCompressor compressor = new LZ4();
        private readonly CodecTypeId typeId;
        private readonly ImageLikeItemTail tail = new ImageLikeItemTail();

        public DepthItemEncoder(bool isBackgroundSubtracted, DepthItemHeader header,
            IDeviceDescriptor deviceDescr = null)
        {
            this.header = header;
            this.deviceDescr = deviceDescr;

            buffer = new byte[header.ItemDataSizeInBytes];
            typeId = isBackgroundSubtracted
                ? CodecTypeId.DepthSubtractedBackgroundLz4
                : CodecTypeId.DepthLz4;
        }

        /// <summary>
        /// Output is always LZ4-compressed, never a copy of the input.
        /// </summary>
        public bool IsIdentical => false;

        public TrackKind TrackKind => TrackKind.Depth;

        public IDepthItemHeaderReadonly Header => header;

        public ImageLikeItemTail Tail => tail;

        public ItemHeader EncodedHeader => CreateItemHeader(deviceDescr);

        public ItemTail EncodedTail =>
            new ItemTail() {Data = tail.ToBinary()};

        public int EncodeItem(byte[] data, int length, byte[] outBuffer)
        {
            return compressor.Compress(data, 0, length, outBuffer, outBuffer.Length);
        }

        private ItemHeader CreateItemHeader(IDeviceDescriptor deviceDescr)
        {
            BackgroundData tmp = header.Background;
            try
            {
                header.Background = new BackgroundData(
                    EncodeBackground(header.Background.Mean),
                    EncodeBackground(header.Background.Max));

                return new ItemHeader(deviceDescr) { TypeId = (short) typeId, Data = header.ToBinary() };
            }
            finally
            {
                // Runs even if serialization throws, so the caller's header never keeps the
                // compressed background.
                header.Background = tmp;
            }
        }

        private byte[] EncodeBackground(byte[] data)
        {
            if ((data == null) ||
                (data.Length == 0))
            {
                return null;
            }

            // Output room is twice the input, e.g. 1228800 bytes for a 614400-byte frame; Take
            // then trims it to the compressed size.
            var buffer = new byte[data.Length * 2];
            var size = EncodeItem(data, data.Length, buffer);
            return buffer.Take(size).ToArray();
        }
   }
}
