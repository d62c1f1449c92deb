/*
 * Encodes color bitmap items: background-subtracted input is LZ4-compressed and tagged with the
 * LZ4 subtracted id, and anything else is passed through and tagged uncompressed.
 * BitmapItemDecoder maps these two ids back to LZ4 and pass-through.
 */
using zalleLixDepthSensorCalibration;
using ellaZa.Format;
using ellaZa.Tools;

namespace ellaZa.Codecs.ImageLike.Color.Bitmap
{
    public class BitmapItemEncoder : IImageLikeItemEncoder
    {
        private readonly BitmapItemHeader header;
        private readonly IDeviceDescriptor deviceDescr;
        private readonly IDataCompressor compressor;
        private readonly CodecTypeId typeId;
        private readonly ImageLikeItemTail tail = new ImageLikeItemTail();

        public BitmapItemEncoder(bool isBackgroundSubtracted, BitmapItemHeader header,
            IDeviceDescriptor deviceDescr = null)
        {
            this.header = header;
            this.deviceDescr = deviceDescr;

            typeId = isBackgroundSubtracted
                ? CodecTypeId.BitmapSubtractedBackgroundLz4
                : CodecTypeId.BitmapUncompressed;
            compressor = isBackgroundSubtracted ? (IDataCompressor) new LZ4() : new DummyCompressor();
       }

        /// <summary>
        /// True exactly when the pass-through compressor was chosen.
        /// </summary>
        public bool IsIdentical => typeId == CodecTypeId.BitmapUncompressed;

        public TrackKind TrackKind => TrackKind.Color;

        public IBitmapItemHeaderReadonly Header => header;

        public ImageLikeItemTail Tail => tail;

        /// <summary>
        /// Serialized anew on each read from the caller's header object, so later changes to it
        /// show up.
        /// </summary>
        public ItemHeader EncodedHeader => 
            new ItemHeader(deviceDescr) {TypeId = (short)typeId, Data = header.ToBinary()};

        public ItemTail EncodedTail=>
            new ItemTail() {Data = tail.ToBinary()};

        public int EncodeItem(byte[] data, int length, byte[] outBuffer)
        {
            // Input always starts at index 0 of data.
            return compressor.Compress(data, 0, length, outBuffer, outBuffer.Length);
        }
    }
}
