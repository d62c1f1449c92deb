/*
 * Builds a background accumulator for one recording channel, chosen by its video format and sized
 * by the channel's DataSizeInBytes. Related formats share one accumulator type, and any other
 * format fails.
 */
using cymeRo.Base.VideoSource;
using ellaZa.Background;
using ellaZa.Compression;
using ellaZa.WpfTools;

namespace cymeRo.Recorder
{
    internal class BackgroundAccumulatorFactory
    {
        public IBackgroundAccumulator CreateByDescriptor(ChannelDescriptor channel)
        {
            int i = channel.DataSizeInBytes;
            switch (channel.Format)
            {
                // Rgb16 and Depth11 use the same bitmap accumulator and differ only in the bitmap
                // format passed: Bgr555 for Rgb16, Gray16 for Depth11.
                case VideoFormat.Rgb16:
                    return new BitmapBackgroundAccumulator(i, ellaZa.BitmapFormat.Bgr555);
                case VideoFormat.Depth11:
                    return new BitmapBackgroundAccumulator(i, ellaZa.BitmapFormat.Gray16);
                case VideoFormat.Bayer:
                case VideoFormat.BayerHq:
                    return new BayerBackgroundAccumulator(i);
                case VideoFormat.Depth16:
                    return new DepthBackgroundAccumulator(i);                    
                case VideoFormat.Yuv:
                case VideoFormat.YuvCompact:
                    return new YuvBackgroundAccumulator(i);
                case VideoFormat.Jpeg:
                    // Jpeg is the only case that also gets a decompressor producing Bgr555 and a
                    // compressor.
                    return new JpegBackgroundAccumulator(i, new JpegDecompressor(ellaZa.BitmapFormat.Bgr555), new JpegCompressor());
                default:
                    // Formats not listed above throw here.
                    throw new System.NotSupportedException(
                        $"Recording background in '{channel.Format}' video format is not supported.");
            }
        }
    }
}
