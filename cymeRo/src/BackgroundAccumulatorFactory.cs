using System;
using cytaRia.Imaging;
using cymeRo.Base.VideoSource;

/// <summary>
/// Picks the background accumulator for a live channel from its video format, as ModelViewMapper
/// does for a recorded one; every accumulator is sized by the channel's raw frame size.
/// </summary>
sealed class BackgroundAccumulatorFactory
{
    public IFrameProvider CreateByDescriptor(ChannelDescriptor channel)
    {
        int size = channel.DataSizeInBytes;
        switch (channel.Format)
        {
            case VideoFormat.Depth:
                return new PixelBuffer(size);
            case VideoFormat.BayerRggb:
            case VideoFormat.BayerGrbg:
                return new MonoView(size);
            case VideoFormat.BitmapBgr24:
                return new ColorView(size, BitmapFormat.Bgr24);
            case VideoFormat.BitmapRgb24:
                return new ColorView(size, BitmapFormat.Rgb24);
            case VideoFormat.Yuyv:
            case VideoFormat.I420:
                return new DepthView(size);
            // A format without an accumulator fails instead of recording a background that can't
            // be read.
            default:
                throw new NotSupportedException(channel.Format.ToString());
        }
    }
}
