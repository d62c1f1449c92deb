// Stand-in: replaces SpecDepthSensorModel and DepthSensorsSpecifity of the maker's zalleLixDepthSensorCalibration library, which no part holds. Written from their callers.
using System.Globalization;

namespace zalleLixDepthSensorCalibration
{
    /// <summary>
    /// Sensor families whose depth data needs its own handling.
    /// </summary>
    public enum SpecDepthSensorModel
    {
        Kinect,
        Kinect2,
        Kinect4Azure,
        Kinect4AzureWfov,
        PsEye,
        Xtion
    }

    public static class DepthSensorsSpecifity
    {
        /// <summary>
        /// The family named by a device model name, found by the words in it (case ignored): Azure
        /// (with WFOV: wide field of view), Eye, Kinect (with 2 or One: the second generation),
        /// Xtion, Carmine, PrimeSense or Astra. Any other name gives <see cref="SpecDepthSensorModel.Kinect"/>.
        /// </summary>
        public static SpecDepthSensorModel GetSpecModel(string modelName)
        {
            var name = (modelName ?? string.Empty).ToUpperInvariant();
            if (name.Contains("AZURE"))
                return name.Contains("WFOV") ? SpecDepthSensorModel.Kinect4AzureWfov : SpecDepthSensorModel.Kinect4Azure;
            if (name.Contains("EYE"))
                return SpecDepthSensorModel.PsEye;
            if (name.Contains("KINECT"))
                return name.Contains("2") || name.Contains("ONE") ? SpecDepthSensorModel.Kinect2 : SpecDepthSensorModel.Kinect;
            if (name.Contains("XTION") || name.Contains("CARMINE") || name.Contains("PRIMESENSE") || name.Contains("ASTRA"))
                return SpecDepthSensorModel.Xtion;
            return SpecDepthSensorModel.Kinect;
        }

        /// <summary>
        /// How much nearer than the background, in millimetres, a depth pixel must be to count as
        /// foreground: larger for the noisier structured-light sensors than for time-of-flight ones.
        /// </summary>
        public static float GetThresholdShiftForBackgroundSubtraction(SpecDepthSensorModel model)
        {
            switch (model)
            {
                case SpecDepthSensorModel.Kinect2:
                case SpecDepthSensorModel.Kinect4Azure:
                    return 20f;
                case SpecDepthSensorModel.Kinect4AzureWfov:
                    return 30f;
                case SpecDepthSensorModel.PsEye:
                    return 0f;
                default:
                    return 40f;
            }
        }
    }
}
