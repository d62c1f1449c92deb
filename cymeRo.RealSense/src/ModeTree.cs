/*
 * Groups stream profiles into a three-level tree. The top level holds distinct depth resolutions,
 * widest first. Under each are distinct rounded depth frame rates, highest first, and under each
 * rate the color resolutions of profiles whose color passes IsColorProfileGood at the same rounded
 * rate. Modes walks the tree depth-first, giving each rate's color modes before its depth-only
 * mode. DefaultMode picks from that sequence.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using cymeRo.Base.VideoSource;
namespace cymeRo.RealSense {
  internal class ModeTree {
    readonly List<Item> items = new List<Item>();
    public ModeTree(IReadOnlyList<PXCMCapture.Device.StreamProfileSet> profiles) {
      items.AddRange(
        profiles
          .Select(p => p.depth.imageInfo.ToVideoResolution())
          .Distinct()
          .OrderByDescending(vr => vr.Width)
          .Select(vr => new Item(vr))
      );
      foreach(var item in items) {
        // This is a deferred query over all profiles, re-evaluated every time it is enumerated
        // below.
        var fpsGroup = profiles.Where(p => p.depth.imageInfo.ToVideoResolution()==item.DepthResolution);
        item.AddRange(
          fpsGroup
            .Select(p => RoundFrameRate(p.depth.frameRate))
            .Distinct()
            .OrderByDescending(fr => fr)
            .Select(fr => new FpsItem(fr))
        );
        foreach(var fpsItem in item.FpsItems) {
          // Color resolutions are not passed through Distinct, so each matching profile adds its
          // own ColorItem, ordered widest first.
          fpsItem.AddRange(
            fpsGroup
              .Where(p => RoundFrameRate(p.depth.frameRate)==fpsItem.DepthFps && p.color.IsColorProfileGood() && RoundFrameRate(p.color.frameRate)==fpsItem.DepthFps)
              .Select(p => new ColorItem(p.color.imageInfo.ToVideoResolution()))
              .OrderByDescending(ci => ci.ColorResolution.Width)
          );
        }
      }
    }
    /// <summary>
    /// Only the minimum of the range counts, rounded, so 29.97 becomes 30.
    /// </summary>
    static int RoundFrameRate(PXCMRangeF32 frameRate) {
      return (int)System.Math.Round(frameRate.min);
    }
    public IEnumerable<VideoMode> Modes {
      get {
        foreach(var item in items) {
          var depthChannel = new ChannelDescriptor(VideoFormat.Depth16, item.DepthResolution);
          foreach(var fpsItem in item.FpsItems) {
            foreach(var colorItem in fpsItem.ColorItems) {
              var colorChannel = new ChannelDescriptor(VideoFormat.Bgr8, colorItem.ColorResolution);
              yield return new VideoMode(fpsItem.DepthFps, depthChannel, colorChannel);
            }
            // Each frame rate also yields a depth-only mode, so every FpsItem contributes at least
            // one mode.
            yield return new VideoMode(fpsItem.DepthFps, depthChannel, null);
          }
        }
      }
    }
    public VideoMode DefaultMode {
      get {
        // Frame rate outweighs width in the key: 60 fps at 320 wide scores 600320 and beats 30 fps
        // at 640 (300640). The first mode with a color channel wins, and ties keep tree order
        // since the sort is stable. Without any color mode, the first tree mode is taken, which is
        // a depth-only mode; with no profiles at all, First throws.
        return
          (
            Modes
              .OrderByDescending(m => m.FramesPerSecond*10000+m.PrimaryChannelDescriptor.Resolution.Width)
              .FirstOrDefault(m => m.SecondaryChannelDescriptor!=null)
          ) ?? Modes.First();
      }
    }
    sealed class ColorItem {
      public ColorItem(VideoResolution colorResolution) {
        ColorResolution = colorResolution;
      }
      public VideoResolution ColorResolution { get; private set; }
    }
    sealed class FpsItem {
      readonly List<ColorItem> colorItems = new List<ColorItem>();
      public FpsItem(int depthFps) {
        DepthFps = depthFps;
      }
      public int DepthFps { get; private set; }
      public void AddRange(IEnumerable<ColorItem> colorItems) {
        this.colorItems.AddRange(colorItems);
      }
      public IReadOnlyList<ColorItem> ColorItems {
        get {
          return colorItems.AsReadOnly();
        }
      }
    }
    sealed class Item {
      readonly List<FpsItem> fpsItems = new List<FpsItem>();
      public Item(VideoResolution depthResolution) {
        DepthResolution = depthResolution;
      }
      public VideoResolution DepthResolution { get; private set; }
      public void AddRange(IEnumerable<FpsItem> fpsItems) {
        this.fpsItems.AddRange(fpsItems);
      }
      public IReadOnlyList<FpsItem> FpsItems {
        get {
          return fpsItems.AsReadOnly();
        }
      }
    }
  }
}
