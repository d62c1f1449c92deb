using System;
using cytaRia.Imaging;
using cymeRo.Base.VideoSource;

/// <summary>
/// Describes a played-back stream as the camera channel that delivers its decoded frames, so that the
/// preview pipelines made for cameras render it.
/// </summary>
internal static class VideoFormatMapper
{
    public static RenderChannelDescriptor CreateChannelDescriptor(DeviceSource source)
    {
        var channel = new ChannelDescriptor(GetVideoFormat(source.GetSettings()), new VideoResolution(source.GetSettingsWidth(), source.GetSettingsHeight()));
        return new RenderChannelDescriptor(channel, source.DeviceModel);
    }

    /// <summary>
    /// JPEG streams reach their sinks decoded to Bgr24 and Bayer JPEG streams as the raw mosaic. A stream that no
    /// camera format matches throws NotSupportedException.
    /// </summary>
    private static VideoFormat GetVideoFormat(IVideoSource2 settings)
    {
        switch (settings)
        {
            case ICalibrationSource _:
                return VideoFormat.Depth;
            case IRotatedVideoSource bayer:
                return bayer.GetBayerPattern() == BayerPattern.Grbg ? VideoFormat.BayerGrbg : VideoFormat.BayerRggb;
            case IRotationSource bayerJpeg:
                return bayerJpeg.GetBayerPattern() == BayerPattern.Grbg ? VideoFormat.BayerGrbg : VideoFormat.BayerRggb;
            case IYuvSource yuv:
                return yuv.GetYuvFormat() == YuvFormat.I420 ? VideoFormat.I420 : VideoFormat.Yuyv;
            case IBitmapFormatProvider bitmap when bitmap.GetBitmapFormat() == BitmapFormat.Bgr24:
            case CameraSettings2 _:
                return VideoFormat.BitmapBgr24;
            case IBitmapFormatProvider bitmap when bitmap.GetBitmapFormat() == BitmapFormat.Rgb24:
                return VideoFormat.BitmapRgb24;
        }
        throw new NotSupportedException("Stream " + settings + " has no camera format.");
    }
}
