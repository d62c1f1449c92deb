// Stand-in: replaces SensorCameraInfo of the maker's zalleLixDepthSensorCalibration library, which no part holds. Written from its callers.
namespace zalleLixDepthSensorCalibration
{
    /// <summary>
    /// Image size of one camera of a sensor, in pixels.
    /// </summary>
    public readonly struct SensorCameraInfo
    {
        public SensorCameraInfo(int width, int height)
        {
            Width = width;
            Height = height;
        }

        public int Width { get; }

        public int Height { get; }
    }
}
