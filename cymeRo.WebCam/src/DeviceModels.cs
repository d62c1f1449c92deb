/*
 * Maps a device's model-name string to one of four fixed model-info records, each with a display
 * name, color-only capability flags and an embedded image path. GetByModelName checks the name
 * against the model constants in a fixed order, case-insensitively, and falls back to the generic
 * record when nothing matches. The records are built once during static initialization, which
 * calls GetImageResourceName for each image.
 */
using cymeRo.Base.Helpers;
using cymeRo.Base.VideoSource;
using System.Reflection;

namespace cymeRo.WebCam
{
    internal static class DeviceModels
    {
        private const string ModelPrefixOfLogitechQuickCam = "QuickCam";
        private const string ModelCodeOfLogitechC922 = "C922";
        private const string ModelCodeOfLogitechBrio = "BRIO";

        /// <summary>
        /// Builds a component resource path inside the running assembly, so "logitech-c922.jpg"
        /// becomes "/&lt;assembly name&gt;;component/Properties/logitech-c922.jpg".
        /// </summary>
        private static string GetImageResourceName(string imageFileName)
        {
            return $"/{Assembly.GetExecutingAssembly().GetName().Name};component/Properties/{imageFileName}";
        }

        /// <summary>
        /// The order of checks decides ties: the first constant must start the name, while the
        /// other two may appear anywhere, so a name containing both model codes gets the earlier
        /// match. A null name throws on the StartsWith call.
        /// </summary>
        public static VideoDeviceModelInfo GetByModelName(string modelName)
        {
            if (modelName.StartsWith(ModelPrefixOfLogitechQuickCam, System.StringComparison.InvariantCultureIgnoreCase))
            {
                return LogitechQuickCam;
            }

            if (modelName.IndexOf(ModelCodeOfLogitechC922, System.StringComparison.InvariantCultureIgnoreCase) >= 0)
            {
                return LogitechC922;
            }

            if (modelName.IndexOf(ModelCodeOfLogitechBrio, System.StringComparison.InvariantCultureIgnoreCase) >= 0)
            {
                return LogitechBrio;
            }
            return GenericWebCamera;
        }

        public static readonly VideoDeviceModelInfo LogitechQuickCam = new VideoDeviceModelInfo(
            name: "Logitech QuickCam",
            supportsColor: true,
            supportsDepth: false,
            imageResourceName: GetImageResourceName("logitech-quickcampro.jpg"),
            implementationNote: null,
            connectionInstruction: null);

        public static readonly VideoDeviceModelInfo LogitechC922 = new VideoDeviceModelInfo(
            name: "Logitech C922",
            supportsColor: true,
            supportsDepth: false,
            imageResourceName: GetImageResourceName("logitech-c922.jpg"),
            implementationNote: null,
            connectionInstruction: null);

        public static readonly VideoDeviceModelInfo LogitechBrio = new VideoDeviceModelInfo(
            name: "Logitech Brio",
            supportsColor: true,
            supportsDepth: false,
            imageResourceName: GetImageResourceName("logitech-brio.jpg"),
            implementationNote: null,
            connectionInstruction: null);

        /// <summary>
        /// This is the only record carrying a connection instruction, taken from the string
        /// resources.
        /// </summary>
        public static readonly VideoDeviceModelInfo GenericWebCamera = new VideoDeviceModelInfo(
            name: "Generic web camera",
            supportsColor: true,
            supportsDepth: false,
            imageResourceName: GetImageResourceName("general-webcam.jpg"),
            implementationNote: null,
            connectionInstruction: Properties.Resources.ConnectionInstructionGeneric);
    }
}
