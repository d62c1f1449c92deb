/*
 * These methods each build a VideoChannel for one kind of recorded item. Each one first creates a
 * decoder over the item's header and tail, because the later steps read their settings from it:
 * the decoder's Header, Background, ItemWidth, ItemHeight and BitmapFormat. Next comes a
 * BackgroundVisualizer, given the decoder's background, a subtracted flag, and two lambdas that
 * build a format-specific restorer and subtractor around a background bg. Then an image producer
 * is created, along with a localized display name. The constructor maps item type ids to these
 * methods and registers the two JPEG variants only when a decompressor factory is supplied.
 */
using zalleLixMath;
using ellaZa.Background;
using ellaZa.Codecs.ImageLike;
using ellaZa.Codecs.ImageLike.Color;
using ellaZa.Codecs.ImageLike.Color.Bayer;
using ellaZa.Codecs.ImageLike.Color.Bitmap;
using ellaZa.Codecs.ImageLike.Color.BayerJpeg;
using ellaZa.Codecs.ImageLike.Color.Yuv;
using ellaZa.Codecs.ImageLike.Color.Jpeg;
using ellaZa.Codecs.ImageLike.Depth;
using ellaZa.Format;
using ellaZa.Properties;

namespace ellaZa.Player
{
    internal partial class VideoChannelFactory
    {
        #region Factory creators

        private static VideoChannel CreateDepthChannel(int trackIndex, int itemIndex, IItemHeaderReadonly header, IDataReadonly tail)
        {
            var decoder = new DepthItemDecoder(header, tail);
            // The decoder's flag tells the visualizer whether stored frames were
            // background-subtracted. Depth restorers and subtractors need only the background,
            // with no size or format.
            var background = new BackgroundVisualizer(decoder.IsBackgroundSubtracted, decoder.Background, bg => new DepthBackgroundRestorer(bg), bg => new DepthBackgroundSubtractor(bg));
            var producer = new DepthImageProducer(decoder.Header);
            string name = string.Format(Resources.DepthChannelName, header.DeviceModel);
            return new VideoChannel(trackIndex, itemIndex, header.DeviceModel, header.UniqueDeviceName, name, decoder, background, producer);
        }

        private static VideoChannel CreateBitmapChannel(int trackIndex, int itemIndex, IItemHeaderReadonly header, IDataReadonly tail)
        {
            var decoder = new BitmapItemDecoder(header, tail);
            // The lambdas capture decoder, so its format and dimensions are read whenever the
            // visualizer invokes them. Only the subtractor needs the item width and height.
            var background = new BackgroundVisualizer(decoder.IsBackgroundSubtracted, decoder.Background,
                                                      bg => new BitmapBackgroundRestorer(bg, decoder.BitmapFormat),
                                                      bg =>
                                                      new BitmapBackgroundSubtractor(bg, decoder.BitmapFormat, decoder.ItemWidth, decoder.ItemHeight));
            // The producer converts from the decoder's own bitmap format to Bgr32 for display.
            var producer = new BitmapImageProducer(decoder.Header, decoder.BitmapFormat, BitmapFormat.Bgr32);
            // The channel name shows the bitmap format taken from the item header.
            string name = string.Format(Resources.BitmapChannelName, decoder.Header.BitmapFormat);
            return new VideoChannel(trackIndex, itemIndex, header.DeviceModel, header.UniqueDeviceName, name, decoder, background, producer);
        }

        private static VideoChannel CreateJpegChannel(int trackIndex, int itemIndex, IItemHeaderReadonly header, IDataReadonly tail, IJpegDecompressorFactory jpegDecompressorFactory)
        {
            // The decompressor is created to emit Bgr32, and the rest of the method relies on
            // decoder.BitmapFormat rather than assuming that value.
            var decoder = new JpegItemDecoder(header, tail, jpegDecompressorFactory.Create(BitmapFormat.Bgr32));
            // The subtracted flag is the constant false here, not a value from the decoder, so the
            // visualizer is told these frames were not background-subtracted.
            var background = new BackgroundVisualizer(false, decoder.Background, bg => new BitmapBackgroundRestorer(bg, decoder.BitmapFormat),
                                                      bg => new BitmapBackgroundSubtractor(bg, decoder.BitmapFormat, decoder.ItemWidth, decoder.ItemHeight));
            var producer = new BitmapImageProducer(decoder.Header, decoder.BitmapFormat, BitmapFormat.Bgr32);
            // The name shows the header's JPEG quality, which is on a 0 to 100 scale.
            string name = string.Format(Resources.JpegChannelName, decoder.Header.CompressionQualityFrom0To100);
            return new VideoChannel(trackIndex, itemIndex, header.DeviceModel, header.UniqueDeviceName, name, decoder, background, producer);
        }

        private static VideoChannel CreateBayerJpegChannel(int trackIndex, int itemIndex, IItemHeaderReadonly header, IDataReadonly tail, IJpegDecompressorFactory jpegDecompressorFactory)
        {
            // The decompressor is asked for single-channel Gray8 output, and the Bayer classes
            // below interpret that data using the header's pattern.
            var decoder = new BayerJpegItemDecoder(header, tail, jpegDecompressorFactory.Create(BitmapFormat.Gray8));
            // The pattern is read once into a local. Both lambdas capture it, and it is also
            // passed to the producer and the name.
            var bayerPattern = decoder.Header.BayerPattern;
            var background = new BackgroundVisualizer(false, decoder.Background,
                                                      bg => new BayerBackgroundRestorer(bg, decoder.ItemWidth, decoder.ItemHeight, bayerPattern),
                                                      bg => new BayerBackgroundSubtractor(bg, decoder.ItemWidth, decoder.ItemHeight, bayerPattern));
            // Unlike CreateBayerChannel, this producer receives the pattern explicitly as well as
            // the header.
            var producer = new BayerImageProducer(decoder.Header, bayerPattern);
            // The name carries two values, the quality and then the pattern, in that order of
            // format arguments.
            string name = string.Format(Resources.BayerJpegChannelName, decoder.Header.CompressionQualityFrom0To100, bayerPattern);
            return new VideoChannel(trackIndex, itemIndex, header.DeviceModel, header.UniqueDeviceName, name, decoder, background, producer);
        }

        private static VideoChannel CreateBayerChannel(int trackIndex, int itemIndex, IItemHeaderReadonly header, IDataReadonly tail)
        {
            var decoder = new BayerItemDecoder(header, tail);
            var bayerPattern = decoder.Header.BayerPattern;
            var background = new BackgroundVisualizer(decoder.IsBackgroundSubtracted, decoder.Background,
                                                      bg => new BayerBackgroundRestorer(bg, decoder.ItemWidth, decoder.ItemHeight, bayerPattern),
                                                      bg => new BayerBackgroundSubtractor(bg, decoder.ItemWidth, decoder.ItemHeight, bayerPattern));
            // The producer here is given only the header and no separate pattern.
            var producer = new BayerImageProducer(decoder.Header);
            string name = string.Format(Resources.BayerChannelName, bayerPattern);
            return new VideoChannel(trackIndex, itemIndex, header.DeviceModel, header.UniqueDeviceName, name, decoder, background, producer);
        }

        private static VideoChannel CreateYuvChannel(int trackIndex, int itemIndex, IItemHeaderReadonly header, IDataReadonly tail)
        {
            var decoder = new YuvItemDecoder(header, tail);
            // The sampling is read once and shared by the restorer, the subtractor and the channel
            // name.
            var yuvSampling = decoder.Header.YuvSampling;
            var background = new BackgroundVisualizer(decoder.IsBackgroundSubtracted, decoder.Background,
                                                      bg => new YuvBackgroundRestorer(bg, decoder.ItemWidth, decoder.ItemHeight, yuvSampling),
                                                      bg => new YuvBackgroundSubtractor(bg, decoder.ItemWidth, decoder.ItemHeight, yuvSampling));
            var producer = new YuvImageProducer(decoder.Header);
            string name = string.Format(Resources.YuvChannelName, yuvSampling);
            // Every creator passes the same argument order, so VideoChannel sees the device model
            // and unique name straight from the item header.
            return new VideoChannel(trackIndex, itemIndex, header.DeviceModel, header.UniqueDeviceName, name, decoder, background, producer);
        }

        #endregion
    }
}
