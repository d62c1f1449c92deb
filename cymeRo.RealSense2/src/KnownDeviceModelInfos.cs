/*
 * Maps a RealSense device to a VideoDeviceModelInfo. The four recognized models return shared,
 * fixed entries with their own bundled image, and every other device gets a generic entry built
 * per call.
 */
using cymeRo.Base.VideoSource;
using Intel.RealSense;
using RSResources = cymeRo.RealSense2.Properties.Resources;

namespace cymeRo.RealSense2
{
    internal static class KnownDeviceModelInfos
    {
        public static VideoDeviceModelInfo GetDeviceModelInfo(Device device, bool supportsColor)
        {
            // Recognized models always report color support as true and ignore supportsColor. Only
            // the generic entry uses supportsColor and the device's own model name.
            switch (Utils.GetKnownDeviceModel(device))
            {
                case KnownDeviceModel.D415:
                    return D415;
                case KnownDeviceModel.D435:
                    return D435;
                case KnownDeviceModel.D455:
                    return D455;
                case KnownDeviceModel.L515:
                    return L515;
                default:
                    return CreateGeneric(Utils.GetModelName(device), supportsColor);
            }
        }

        /// <summary>
        /// Returns a new array on each access. Generic entries are never included.
        /// </summary>
        public static VideoDeviceModelInfo[] All => new[] { D415, D435, D455, L515 };

        private static VideoDeviceModelInfo CreateGeneric(string name, bool supportsColor)
        {
            return new VideoDeviceModelInfo(name, supportsColor, true, GetImageResourceName("realsense-generic.jpg"), null, null);
        }

        private static string GetImageResourceName(string imageFileName)
        {
            // For example, "realsense-d415.jpg" becomes "/" plus this assembly's name plus
            // ";component/Properties/realsense-d415.jpg".
            return $"/{typeof(KnownDeviceModelInfos).Assembly.GetName().Name};component/Properties/{imageFileName}";
        }

        private static readonly VideoDeviceModelInfo D415 = new VideoDeviceModelInfo(RSResources.ModelNameD415, true, true, GetImageResourceName("realsense-d415.jpg"), null, null);

        private static readonly VideoDeviceModelInfo D435 = new VideoDeviceModelInfo(RSResources.ModelNameD435, true, true, GetImageResourceName("realsense-d435.jpg"), null, null);

        private static readonly VideoDeviceModelInfo D455 = new VideoDeviceModelInfo(RSResources.ModelNameD455, true, true, GetImageResourceName("realsense-d455.jpg"), null, null);

        private static readonly VideoDeviceModelInfo L515 = new VideoDeviceModelInfo(RSResources.ModelNameL515, true, true, GetImageResourceName("realsense-l515.jpg"), null, null);
    }
}
