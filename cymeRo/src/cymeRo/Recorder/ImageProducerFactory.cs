/*
 * Builds an image producer for a channel by looking up the descriptor registered for the channel's
 * video format and letting that descriptor create it.
 */
using cymeRo.Base.VideoSource;
using cymeRo.Recorder.VideoFormatDescriptors;
using ellaZa;
using ellaZa.Player;

namespace cymeRo.Recorder
{
    internal sealed class ImageProducerFactory
    {
        public IImageProducer Create(ChannelDescriptor channelDescr, BitmapFormat decompressedJpegFormat = BitmapFormat.Unknown)
        {
            // GetBy throws NotSupportedException when the channel's format has no registered
            // descriptor.
            var colorVideoDescriptor = VideoFormatDescriptor.GetBy(channelDescr.Format);
            return colorVideoDescriptor.CreateImageProducer(channelDescr, decompressedJpegFormat);
        }
    }
}
