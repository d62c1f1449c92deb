using System.Collections.Generic;
using cymeRo.Base.VideoSource;

namespace cymeRo.KinectSdk
{
  /// <summary>
  /// Every mode captures depth as Depth at the given resolution; modes with RGB add a colour
  /// channel that is always VGA BayerRggb (the raw Bayer frames the colour stream is opened
  /// for), whatever the depth resolution.
  /// </summary>
  internal static class KinectModes
  {
    public static readonly VideoMode VGAat30withRgb = KinectMode(VideoResolution.VGA, 30, true);
    public static readonly VideoMode QVGAat30withRgb = KinectMode(VideoResolution.QVGA, 30, true);
    public static readonly VideoMode VGAat30withoutRgb = KinectMode(VideoResolution.VGA, 30, false);
    public static readonly VideoMode QVGAat30withoutRgb = KinectMode(VideoResolution.QVGA, 30, false);

    public static readonly IEnumerable<VideoMode> All = new[] {VGAat30withRgb, VGAat30withoutRgb, QVGAat30withRgb, QVGAat30withoutRgb};

    private static VideoMode KinectMode(VideoResolution resolution, int framesPerSecond, bool withRgb)
      => new VideoMode(framesPerSecond, new ChannelDescriptor(VideoFormat.Depth, resolution),
                       withRgb ? new ChannelDescriptor(VideoFormat.BayerRggb, VideoResolution.VGA) : null);
  }
}
