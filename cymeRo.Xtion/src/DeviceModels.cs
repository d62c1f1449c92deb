/*
 * Defines the three device model descriptors that the video source chooses from. Each one pairs a
 * localized name and two flags with a model picture, which is located by an assembly-relative
 * resource path.
 */
using System.Reflection;
using cymeRo.Base.VideoSource;
using cymeRo.Xtion.Properties;

namespace cymeRo.Xtion
{
    internal static class DeviceModels
    {
        private static string GetImageResourceName(string imageFileName)
        {
            // For an assembly named A, the file xtion.jpg becomes
            // /A;component/Properties/xtion.jpg.
            return string.Format("/{0};component/Properties/{1}", typeof(DeviceModels).Assembly.GetName().Name, imageFileName);
        }

        public static readonly VideoDeviceModelInfo AsusXtion = new VideoDeviceModelInfo(Resources.ModelName, false, true, GetImageResourceName("xtion.jpg"), null, null);
        public static readonly VideoDeviceModelInfo AsusXtionLive = new VideoDeviceModelInfo(Resources.ModelNameLive, true, true, GetImageResourceName("xtion-live.jpg"), null, null);
        public static readonly VideoDeviceModelInfo PrimeSenseCarmine = new VideoDeviceModelInfo(Resources.ModelNameCarmine, true, true, GetImageResourceName("carmine.jpg"), null, null);
    }
}
