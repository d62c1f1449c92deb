/*
 * Turns each raw frame into a Bayer mosaic of header.Width x header.Height bytes, one byte per
 * cell. The source is read as half-resolution pixels of four bytes, one byte per colour component.
 * ExtractItemData runs one pass per component, and each pass scatters its bytes into every other
 * cell of every other row of the base class's shared Extracted buffer. The constructor fixes where
 * each component lands from the Bayer pattern. CreateEncoder stores the background on the header
 * and builds the encoder for the chosen compression method.
 */
using System.Threading.Tasks;
using ellaZa.Background;
using ellaZa.Codecs.ImageLike;
using ellaZa.Codecs.ImageLike.Color;
using ellaZa.Codecs.ImageLike.Color.Bayer;
using ellaZa.Compression;
using ellaZa.Player;

namespace ellaZa.Migration
{
    internal abstract class BayerItemConverter : ItemConverterBase
    {
        private readonly BayerItemHeader header;
        /// <summary>
        /// Byte offsets inside a source pixel, one per component, supplied by the derived class.
        /// Entry i pairs with entry i of the destination offsets.
        /// </summary>
        private readonly int[] startingSourceOffsets;
        private readonly int[] startingDestinationOffsets;
        private readonly IJpegCompressorFactory jpegCompressionFactory;

        protected int DestinationWidth
        {
            get { return header.Width; }
        }

        protected int DestinationHeight
        {
            get { return header.Height; }
        }

        /// <summary>
        /// The base buffer gets Width * Height bytes, which is one byte per destination cell.
        /// </summary>
        protected BayerItemConverter(Rect sourceRect, int stride, CompressionOptions compression, IJpegCompressorFactory jpegCompressionFactory, BayerItemHeader header, int[] startingSourceOffsets)
            :
                base(sourceRect, stride, header.Width * header.Height, compression)
        {

            this.header = header;
            this.startingSourceOffsets = startingSourceOffsets;
            startingDestinationOffsets = GetStartingDestinationOffsets(header.Width, header.BayerPattern);
            this.jpegCompressionFactory = jpegCompressionFactory;
        }

        protected override IBackgroundAccumulator CreateBackgroundAccumulator()
        {
            return new BayerBackgroundAccumulator(Extracted.Length);
        }

        protected override IImageLikeItemEncoder CreateEncoder(BackgroundData background)
        {
            // Every encoder below is built from this same header object, so the background must be
            // set on it before any of them is created.
            header.Background = background;
            switch (Compression.CompressionMethod)
            {
                case CompressionMethod.None:
                    return new BayerItemEncoder(false, header, null);
                case CompressionMethod.BackgroundSubtraction:
                    return new BackgroundSubtractingItemEncoder(
                            new BayerItemEncoder(true, header, null),
                            new BayerBackgroundSubtractor(header.Background, header.Width, header.Height, header.BayerPattern)
                        );
                case CompressionMethod.Jpeg:
                    // Asks the factory for a new compressor each time an encoder is built;
                    // compression methods not listed here fall through to NotSupportedException.
                    return new JpegAfterImageProducerItemEncoder(header, Compression.JpegQuality, new BayerImageProducer(header), jpegCompressionFactory.Create(), null);
            }
            throw new System.NotSupportedException();
        }

        private static int[] GetStartingDestinationOffsets(int destWidth, BayerPattern pattern)
        {
            switch (pattern)
            {
                case BayerPattern.BGGR:
                    // Offsets of the four cells in a 2x2 block of the destination. For RGGB the
                    // rows and columns are swapped, so the same component lands one row and one
                    // column over. With width 640, BGGR gives {0, 1, 640, 641}.
                    return new[] { 0, 1, destWidth, destWidth + 1 };
                case BayerPattern.RGGB:
                    return new[] { destWidth + 1, destWidth, 1, 0 };
                default:
                    // Only BGGR and RGGB are handled; any other pattern stops construction.
                    throw new System.ArgumentOutOfRangeException("pattern");
            }
        }

        protected override unsafe void ExtractItemData(byte[] frameData)
        {
            // The four passes write disjoint cells: their offsets differ in row or column parity,
            // and each pass steps by two, so the parallel writes never overlap.
            Parallel.For(0, 4, component =>
            {
                ExtractComponent(frameData, startingSourceOffsets[component], startingDestinationOffsets[component]);
            }
            );
        }

        private unsafe void ExtractComponent(byte[] frameData, int startSrcOffset, int startDstOffset)
        {
            // Each component covers a quarter of the mosaic, so a 640x480 destination gives
            // 320x240 samples per pass.
            int halfWidth = DestinationWidth / 2, halfHeight = DestinationHeight / 2;
            int srcSkip = Stride, destStep = DestinationWidth;
            fixed (byte* srcPtr = frameData, dstPtr = Extracted)
            {
                byte* sp = srcPtr + startSrcOffset, dp = dstPtr + startDstOffset;
                for (int y = 0; y < halfHeight; y++)
                {
                    for (int x = 0; x < halfWidth; x++)
                    {
                        *dp = *sp;
                        // One source pixel is four bytes and holds one byte per component, while
                        // destination cells of the same component sit two apart.
                        sp += 4;
                        dp += 2;
                    }
                    // The inner loop moved sp by halfWidth*4 bytes, so adding the rest of the
                    // stride reaches the same byte of the next source row.
                    sp += (srcSkip - halfWidth*4);
                    // The inner loop already moved dp by halfWidth*2, which is one full row for an
                    // even width; adding another row skips the row that belongs to the other
                    // components. With width 640 that is 1280 bytes per source row.
                    dp += destStep;
                }
            }
        }
    }
}
