/*
 * Adapts SDK queries and types for the video-source layer. Three lazy enumerators step an index
 * until the SDK reports an error. Two predicates decide which depth and color profiles are usable,
 * and device identity and log formatting are helpers. Conversions turn SDK profiles and image
 * infos into VideoMode and ChannelDescriptor values; those throw for pixel formats outside depth,
 * RGB24 and RGB32.
 */
using System.Collections.Generic;
using cymeRo.Base.VideoSource;
namespace cymeRo.RealSense {
  internal static class Extensions {
    public static IEnumerable<PXCMSession.ImplDesc> EnumerateImplementations(this PXCMSession session, PXCMSession.ImplDesc implDescTemplate) {
      // Each MoveNext makes one query, and the first error status ends the sequence; an error at
      // index 0 gives an empty sequence.
      for(int implIndex = 0; ; ++implIndex) {
        PXCMSession.ImplDesc implDesc;
        if(!session.QueryImpl(implDescTemplate, implIndex, out implDesc).IsError()) {
          yield return implDesc;
        } else {
          yield break;
        }
      }
    }
    public static IEnumerable<PXCMCapture.DeviceInfo> EnumerateDevices(this PXCMCapture capture) {
      for(int deviceIndex = 0; ; ++deviceIndex) {
        PXCMCapture.DeviceInfo devInfo;
        var status = capture.QueryDeviceInfo(deviceIndex, out devInfo);
        if(!status.IsError()) {
          yield return devInfo;
        } else {
          yield break;
        }
      }
    }
    public static IEnumerable<PXCMCapture.Device.StreamProfileSet> EnumerateProfiles(this PXCMCapture.Device device, PXCMCapture.StreamType streamTypes) {
      // Profiles are listed for the given stream-type mask in index order, stopping at the first
      // error just like the other enumerators.
      for(int profileIndex = 0; ; ++profileIndex) {
        PXCMCapture.Device.StreamProfileSet profile;
        if(!device.QueryStreamProfileSet(streamTypes, profileIndex, out profile).IsError()) {
          yield return profile;
        } else {
          yield break;
        }
      }
    }
    /// <summary>
    /// A usable depth profile needs a minimum frame rate of at least 30, the depth pixel format, at
    /// least 300×200 and no special stream options; null is rejected.
    /// </summary>
    public static bool IsDepthProfileGood(this PXCMCapture.Device.StreamProfile profile) {
      return profile!=null
        && profile.frameRate.min>=30
        && profile.imageInfo.format==PXCMImage.PixelFormat.PIXEL_FORMAT_DEPTH
        && profile.imageInfo.width>=300
        && profile.imageInfo.height>=200
        && profile.options==PXCMCapture.Device.StreamOption.STREAM_OPTION_ANY;
    }
    /// <summary>
    /// A usable color profile needs a minimum frame rate of at least 15, RGB32, a width from 640 to
    /// 999 inclusive and no special options; height is not checked.
    /// </summary>
    public static bool IsColorProfileGood(this PXCMCapture.Device.StreamProfile profile) {
      return profile!=null
        && profile.frameRate.min>=15
        && profile.imageInfo.format==PXCMImage.PixelFormat.PIXEL_FORMAT_RGB32
        && profile.imageInfo.width>=640
        && profile.imageInfo.width<=999
        && profile.options==PXCMCapture.Device.StreamOption.STREAM_OPTION_ANY;
    }
    /// <summary>
    /// Two nulls count as the same device; otherwise name, model, did and serial must all match.
    /// </summary>
    public static bool IsSame(this PXCMCapture.DeviceInfo first, PXCMCapture.DeviceInfo second) {
      if(first==null)
        return second==null;
      if(second==null)
        return false;
      return first.name==second.name && first.model==second.model && first.did==second.did && first.serial==second.serial;
    }
    public static string Format(this PXCMSession.ImplDesc implDesc) {
      return string.Format("{0} (iuid={1})", implDesc.friendlyName, implDesc.iuid);
    }
    public static string Format(this PXCMCapture.DeviceInfo devInfo)
    {
      return string.Format("{0} (model={1}, did={2}, serial={3})", devInfo.name, devInfo.model, devInfo.did, devInfo.serial);
    }
    public static VideoMode ToVideoMode(this PXCMCapture.Device.StreamProfileSet profile, bool withColor) {
      // The frame rate comes from the depth range's minimum, rounded, so 29.97 becomes 30.
      var fps = (int)System.Math.Round(profile.depth.frameRate.min);
      var depth = profile.depth.imageInfo.ToChannelDescriptor();
      // The color channel is null unless color was requested and the color profile passes
      // IsColorProfileGood.
      var color = withColor&&IsColorProfileGood(profile.color) ? profile.color.imageInfo.ToChannelDescriptor() : null;
      return new VideoMode(fps, depth, color);
    }
    public static ChannelDescriptor ToChannelDescriptor(this PXCMImage.ImageInfo imageInfo) {
      return new ChannelDescriptor(ToVideoFormat(imageInfo.format), ToVideoResolution(imageInfo));
    }
    public static VideoResolution ToVideoResolution(this PXCMImage.ImageInfo imageInfo) {
      return new VideoResolution((int)imageInfo.width, (int)imageInfo.height);
    }
    public static VideoFormat ToVideoFormat(this PXCMImage.PixelFormat pixelFormat) {
      switch(pixelFormat) {
        case PXCMImage.PixelFormat.PIXEL_FORMAT_DEPTH: return VideoFormat.Depth16;
        // RGB24 and RGB32 both map to Bgr8.
        case PXCMImage.PixelFormat.PIXEL_FORMAT_RGB32: case PXCMImage.PixelFormat.PIXEL_FORMAT_RGB24: return VideoFormat.Bgr8;
        default: throw new System.NotSupportedException(string.Format("Pixel format {0} is not supported", pixelFormat));
      }
    }
  }
}
