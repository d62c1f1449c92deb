/*
 * Video source that also supplies depth-to-color and depth-to-camera-space calibration data.
 */
using zalleLixDepthSensorCalibration;

internal interface ICalibrationSource : IVideoSource2
{
    IDepthToColorApproximation GetColorApproximation();
    IDepthToCameraSpaceTable GetCameraSpaceTable();
}
