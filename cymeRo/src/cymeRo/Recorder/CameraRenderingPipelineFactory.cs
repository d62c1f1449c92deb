/*
 * Builds a camera rendering pipeline from a channel descriptor by joining an item decoder, an
 * image producer and a renderer bound to a video panel channel. Jpeg channels get a decompressing
 * decoder, and every other format gets a byte-copying one. The producer's bitmap format then
 * either sets up a new panel channel or is checked against one the caller supplied.
 */
using System;
using cymeRo.Base.VideoSource;
using ellaZa;
using ellaZa.Codecs;
using ellaZa.Codecs.ImageLike.Color;
using ellaZa.Player;
using ellaZa.WpfTools;
using zensaNix.VideoPanel;

namespace cymeRo.Recorder
{
    internal class CameraRenderingPipelineFactory
    {
        /// <summary>
        /// A null channel on entry is replaced by a new one, which the caller receives through ref.
        /// A null channelDescr returns null and leaves channel unchanged.
        /// </summary>
        public CameraRenderingPipeline Create(ChannelDescriptor channelDescr, ref BitmapVideoPanelChannel channel)
        {
            if (channelDescr == null)
                return null;
            IItemDecoder itemDecoder = DummyItemDecoder.Instance;
            // Stays Unknown for every format except Jpeg, where it becomes the decompressor's
            // output format.
            BitmapFormat bitmapFormat = BitmapFormat.Unknown;
            if (channelDescr.Format == VideoFormat.Jpeg)
            {
                var jpegItemDecoder = new JpegItemDecoder();
                itemDecoder = jpegItemDecoder;
                bitmapFormat = jpegItemDecoder.BitmapFormat;
            }
            
            IImageProducer imageProducer = imageProducerFactory.Create(channelDescr, bitmapFormat);
                       
            if (channel == null)
            {
                channel = CreateVideoPanelChannel(channelDescr, imageProducer);
            }
            else if (channel.PixelFormat != imageProducer.BitmapFormat.ToPixelFormat())
            {
                throw new ArgumentOutOfRangeException("channel.PixelFormat",
                    "Pixel format of VideoPanelChannel is not compatible with output format of camera channel.");
            }

            var imageRenderer = new ImageChannelRenderer(channel);
            return new CameraRenderingPipeline(itemDecoder, imageProducer, imageRenderer);
        }

        private static BitmapVideoPanelChannel CreateVideoPanelChannel(ChannelDescriptor channelDescr,
            IImageProducer producer)
        {
            return new BitmapVideoPanelChannel
            {
                Name = channelDescr.Name,
                ImageWidth = channelDescr.Resolution.Width,
                ImageHeight = channelDescr.Resolution.Height,
                PixelFormat = producer.BitmapFormat.ToPixelFormat()
            };
        }

        private class DummyItemDecoder : IItemDecoder
        {
            public static readonly DummyItemDecoder Instance = new DummyItemDecoder();

            /// <summary>
            /// Copies length bytes to the start of outBuffer and returns that count, so outBuffer
            /// must hold at least length bytes.
            /// </summary>
            public int DecodeItem(byte[] data, int offset, int length, byte[] outBuffer)
            {
                System.Buffer.BlockCopy(data, offset, outBuffer, 0, length);
                return length;
            }
        }

        private class JpegItemDecoder : IItemDecoder
        {
            /// <summary>
            /// Each decoder owns one decompressor set to BgraPre, and BitmapFormat reports that
            /// decompressor's OutputFormat.
            /// </summary>
            private readonly JpegDecompressor decompressor = new JpegDecompressor(BitmapFormat.BgraPre);

            public BitmapFormat BitmapFormat
            {
                get { return decompressor.OutputFormat; }
            }

            public int DecodeItem(byte[] data, int offset, int length, byte[] outBuffer)
            {
                // The bitmap info is discarded, and only the decompressor's return value is passed
                // on.
                BitmapInfo o;
                return decompressor.Decompress(data, offset, length, outBuffer, out o);
            }
        }

        private readonly ImageProducerFactory imageProducerFactory = new ImageProducerFactory();
    }
}
