/*
 * Describes the two supported sensor models as shared VideoDeviceModelInfo instances, each pairing
 * a localized model name with a WPF-style component resource path to its picture.
 */
using System;
using cymeRo.Base.VideoSource;
using cymeRo.KinectSdk.Properties;

namespace cymeRo.KinectSdk
{
    internal static class DeviceModels
    {
        public static readonly VideoDeviceModelInfo KinectForWindows = new VideoDeviceModelInfo(Resources.ModelNameForWindows, true, true, GetImageResourceName("kinect-windows.jpg"), null, null);
        public static readonly VideoDeviceModelInfo KinectForXbox = new VideoDeviceModelInfo(Resources.ModelNameForXbox, true, true, GetImageResourceName("kinect-xbox.jpg"), null, null);

        private static string GetImageResourceName(string imageFileName)
        {
            // For an assembly named Foo, kinect-xbox.jpg becomes
            // "/Foo;component/Properties/kinect-xbox.jpg".
            return String.Format("/{0};component/Properties/{1}", typeof(DeviceModels).Assembly.GetName().Name, imageFileName);
        }
    }
}
