/*
 * Creates video panel channels from a device source, optionally paired with a Kinect skeleton
 * source, or from device info.
 */
using zensaNix.VideoPanel;

internal interface IVideoPanelChannelFactory
{
    IVideoPanelChannel CreateChannel(DeviceSource source);
    IVideoPanelChannel CreateChannel(DeviceSource source, KinectSkeletonSource skeletonSource);
    IVideoPanelChannel CreateChannel(DeviceInfo3 deviceInfo);
}
