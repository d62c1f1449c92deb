/*
 * Maps a sensor status to a localized user message and to a healthy flag, where only Connected
 * counts as healthy.
 */
using Microsoft.Kinect;
using cymeRo.KinectSdk.Properties;

namespace cymeRo.KinectSdk
{
    internal static class KinectStatusExtensions
    {
        public static string ToUserMessage(this KinectStatus status)
        {
            switch (status)
            {
                // An empty string here means there is nothing to report for a working sensor.
                case KinectStatus.Connected:                return string.Empty;
                case KinectStatus.DeviceNotGenuine:         return Resources.KinectStatusDeviceNotGenuine;
                case KinectStatus.DeviceNotSupported:       return Resources.KinectStatusDeviceNotSupported;
                case KinectStatus.Disconnected:             return Resources.KinectStatusDisconnected;
                case KinectStatus.Error:                    return Resources.KinectStatusError;
                case KinectStatus.Initializing:             return Resources.KinectStatusInitializing;
                case KinectStatus.InsufficientBandwidth:    return Resources.KinectStatusInsufficientBandwidth;
                case KinectStatus.NotPowered:               return Resources.KinectStatusNotPowered;
                case KinectStatus.NotReady:                 return Resources.KinectStatusNotReady;
                // Any status not listed above falls back to the generic unknown message instead of
                // throwing.
                default:                                    return Resources.KinectStatusUnknown;
            }
        }

        public static bool IsOk(this KinectStatus status)
        {
            // Every other status, including Initializing and NotReady, counts as not OK.
            return status == KinectStatus.Connected;
        }
    }
}
