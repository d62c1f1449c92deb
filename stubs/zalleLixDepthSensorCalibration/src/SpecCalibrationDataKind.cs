// Stand-in: replaces SpecCalibrationDataKind of the maker's zalleLixDepthSensorCalibration library, which no part holds. Written from its callers.
namespace zalleLixDepthSensorCalibration
{
    /// <summary>
    /// What the raw bytes in <see cref="IDepthToColorApproximation.SpecCalibrationData"/> hold. Zero
    /// means none. Stored in recordings as an int.
    /// </summary>
    public enum SpecCalibrationDataKind
    {
        /// <summary>
        /// The Azure Kinect SDK wrapper's calibration structure.
        /// </summary>
        K4AdotNetCalibration = 1
    }
}
