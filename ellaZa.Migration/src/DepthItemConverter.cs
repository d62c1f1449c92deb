/*
 * Converts 16-bit raw depth frames into 16-bit distance values. Each sample in a Width x Height
 * block is read with the frame's stride and looked up in a table that the static constructor
 * builds once from ToDistance. The result is written into Extracted, two bytes per sample, in the
 * machine's byte order. The encoder is either plain or background-subtracting, depending on the
 * compression method.
 */
using System;
using System.Linq;
using ellaZa.Background;
using ellaZa.Codecs.ImageLike;
using ellaZa.Codecs.ImageLike.Depth;
using ellaZa.Compression;

namespace ellaZa.Migration
{
    internal class DepthItemConverter : ItemConverterBase
    {
        /// <summary>
        /// The lookup table has this many entries, covering raw values 0 to 2046.
        /// </summary>
        private const int MAX_RAW_DEPTH = 2047;
        private static readonly ushort[] distanceValues;

        /// <summary>
        /// The buffer holds two bytes per pixel of the source rectangle.
        /// </summary>
        public DepthItemConverter(Rect sourceRect, int stride, CompressionOptions compression)
            :
                base(sourceRect, stride, sourceRect.Width * sourceRect.Height * sizeof (ushort), compression)
        {
        }

        protected override IBackgroundAccumulator CreateBackgroundAccumulator()
        {
            return new DepthBackgroundAccumulator(Extracted.Length);
        }

        protected override IImageLikeItemEncoder CreateEncoder(BackgroundData background)
        {
            DepthItemHeader header = new DepthItemHeader { Background = background, Width = SourceRect.Width, Height = SourceRect.Height };
            switch (Compression.CompressionMethod)
            {
                case CompressionMethod.None:
                    return new DepthItemEncoder(false, header, null);
                case CompressionMethod.BackgroundSubtraction:
                    return new BackgroundSubtractingItemEncoder(
                            new DepthItemEncoder(true, header, null),
                            new DepthBackgroundSubtractor(background)
                        );
            }
            // Any compression method other than None or BackgroundSubtraction, Jpeg included, is
            // rejected here.
            throw new NotSupportedException();
        }

        protected override void ExtractItemData(byte[] frameData)
        {
            int width = SourceRect.Width;
            // Rows run in parallel; each row writes only its own span of Extracted.
            System.Threading.Tasks.Parallel.For(0, SourceRect.Height, y =>
            {
                for (int x = 0; x < width; x++)
                {
                    // The source offset uses the stride, while the destination packs rows tightly.
                    ushort rawDistance = BitConverter.ToUInt16(frameData, (y * Stride) + x * sizeof(ushort));
                    // Raw values of 2047 and above map to 0.
                    ushort distance = rawDistance < MAX_RAW_DEPTH ? distanceValues[rawDistance] : (ushort)0;
                    byte[] temp = BitConverter.GetBytes(distance);
                    // Example with width 640 at x=3, y=1: 1*1280 + 3*2 = 1286.
                    int position = y * (width * temp.Length) + x * temp.Length;
                    Extracted[position] = temp[0];
                    Extracted[position + 1] = temp[1];
                }
            });
        }

        static DepthItemConverter()
        {
            // Negative results are clamped to 0 before the cast. For raw 0 the distance is about
            // 305. Near raw 1093 the tangent's argument reaches π/2, and above that the tangent is
            // negative, so those entries become 0.
            distanceValues = Enumerable.Range(0, MAX_RAW_DEPTH).Select((v) => (ushort)System.Math.Max(0, ToDistance(v))).ToArray();
        }

        public static float ToDistance(float rawDisparity)
        {
            return 123.6f * (float)System.Math.Tan(rawDisparity / 2842.5f + 1.1863f);
        }
    }
}
