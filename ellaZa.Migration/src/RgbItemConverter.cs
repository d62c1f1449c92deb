using System;
using System.Threading.Tasks;
using ellaZa.Background;
using ellaZa.Codecs.ImageLike;
using ellaZa.Codecs.ImageLike.Color;
using ellaZa.Codecs.ImageLike.Color.Bitmap;
using ellaZa.Compression;

namespace ellaZa.Migration
{
    /// <summary>
    /// Converts raw video frame to rgb video item.
    /// </summary>
    internal class RgbItemConverter : ItemConverterBase
    {
        private readonly IJpegCompressorFactory jpegCompressorFactory;

        /// <summary>
        /// Initializes a new instance of the <see cref="RgbItemConverter"/> class.
        /// </summary>
        /// <param name="sourceRect">The bounding box of source area of the frame.</param>
        /// <param name="stride">The stride of the frame in pixels.</param>
        /// <param name="compression">The compression options.</param>
        /// <param name="jpegCompressorFactory">The jpeg compression factory.</param>
        public RgbItemConverter(Rect sourceRect, int stride,
            CompressionOptions compression, IJpegCompressorFactory jpegCompressorFactory)
            : base(sourceRect, stride, sourceRect.Width * sourceRect.Height * 4, compression)
        {
            this.jpegCompressorFactory = jpegCompressorFactory;
        }

        /// <summary>
        /// Should be implemented in derived classes to
        /// provide a new implementation of <see cref="IBackgroundAccumulator"/>.
        /// </summary>
        /// <returns>New implementation of <see cref="IBackgroundAccumulator"/>.</returns>
        protected override IBackgroundAccumulator CreateBackgroundAccumulator()
        {
            // The accumulator is sized to the extracted tile, Width*Height*4 bytes, in the same
            // 32-bit format the header declares.
            return new BitmapBackgroundAccumulator(Extracted.Length, BitmapFormat.Format32);
        }

        /// <summary>
        /// Should be implemented in derived classes to
        /// provide a new implementation of <see cref="IImageLikeItemEncoder"/>.
        /// </summary>
        /// <param name="background">The background data.</param>
        /// <returns>New implementation of <see cref="IImageLikeItemEncoder"/>.</returns>
        protected override IImageLikeItemEncoder CreateEncoder(BackgroundData background)
        {
            var header = new BitmapItemHeader()
            {
                Background = background,
                Width = SourceRect.Width,
                Height = SourceRect.Height,
                BitmapFormat = BitmapFormat.Format32
            };

            // These three cases match the methods VideoConverter offers for Color. Any other
            // method throws.
            switch (Compression.CompressionMethod)
            {
                case CompressionMethod.NoCompression:
                    {
                        return new BitmapItemEncoder(false, header, null);
                    }
                case CompressionMethod.BackgroundSubtraction:
                    {
                        // The subtractor gets the header's format and size, so it works on the
                        // same buffer layout the inner encoder sees.
                        return new BackgroundSubtractingItemEncoder(
                            new BitmapItemEncoder(true, header, null),
                            new BitmapBackgroundSubtractor(background, header.BitmapFormat, header.Width, header.Height));
                    }
                case CompressionMethod.Jpeg:
                    {
                        // The producer turns header-format pixels into Format32 before JPEG
                        // compression. A compressor is requested from the factory on every call to
                        // this method.
                        return new JpegAfterImageProducerItemEncoder(header, Compression.JpegQuality,
                            new BitmapImageProducer(header, header.BitmapFormat, BitmapFormat.Format32),
                            jpegCompressorFactory.Create(), null);
                    }
                default:
                    {
                        throw new NotSupportedException();
                    }
            }
        }

        /// <summary>
        /// Copies the source area of the frame into the extracted item data.
        /// </summary>
        /// <param name="frameData">The raw frame data.</param>
        protected override void ExtractItemData(byte[] frameData)
        {
            // This is the byte offset of the tile's top-left pixel in the frame; Stride counts
            // bytes.
            int start = SourceRect.Y * Stride + SourceRect.X * 4;
            // Extracted rows carry no padding, so a 640-wide tile gives 2560-byte rows.
            int destStride = SourceRect.Width * 4;
            // Each row writes its own slice of Extracted, so the rows can be copied in parallel.
            Parallel.For(0, SourceRect.Height, y =>
            {
                Array.Copy(frameData, start + y * Stride, Extracted, y * destStride, destStride);
            });
        }
    }
}
