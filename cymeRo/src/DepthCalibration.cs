/*
 * Reads a depth sensor's current primary channel once, in the constructor, and keeps its
 * resolution and fields of view turned to the given rotation, plus its data size. A rotator is
 * built from the unturned sensor size. GetCameraSpaceTable later builds the depth to camera space
 * table on first use and caches it. It takes the sensor's own table through the rotator when the
 * sensor has one, or computes one from the stored rotated values.
 */
using cymeRo.Base.VideoSource;

using zalleLixDepthSensorCalibration;

internal sealed class DepthCalibration
{
    public DepthCalibration(IDepthSensor sensor, VideoRotation rotation)
    {
        this.DepthSensor = sensor;

        ChannelDescriptor mode = sensor.CurrentMode.PrimaryChannelDescriptor;

        (int width, int height) = rotation.SwapHorizontalAndVerticalIfNeeded(mode.Resolution.Width, mode.Resolution.Height);
        Resolution = new VideoResolution(width, height);
        this.DataSizeBytes = mode.DataSizeInBytes;

        (double horizontal, double vertical) = rotation.SwapHorizontalAndVerticalIfNeeded(sensor.GetHorizontalFieldOfViewInDegrees(mode).GetValueOrDefault(60d), sensor.GetVerticalFieldOfViewInDegrees(mode).GetValueOrDefault(45d));
        this.HFOV = horizontal;
        this.VFOV = vertical;

        // The rotator takes the sensor's own width and height because it turns data still laid out
        // as the sensor delivers it.
        this.DepthMapRotator_COMMIT = new Rotator(rotation, mode.Resolution.Width, mode.Resolution.Height);
    }

    public VideoResolution Resolution { get; }

    public int DataSizeInBytes()
    {
        return this.DataSizeBytes;
    }

    public double HorizontalFov()
    {
        return this.HFOV;
    }

    public double VerticalFov()
    {
        return this.VFOV;
    }

    public Rotator GetRotator()
    {
        return this.DepthMapRotator_COMMIT;
    }

    /// <summary>
    /// The lock covers only the cache read and the cache store, and the table is built between
    /// them. Two callers that both find the cache empty may each build a table, and the later store
    /// replaces the earlier one.
    /// </summary>
    public IDepthToCameraSpaceTable GetCameraSpaceTable()
    {
        lock (this.lockObj)
        {
            if (this.DepthToCameraSpaceTable != null)
            {
                return this.DepthToCameraSpaceTable;
            }
        }

        IDepthToCameraSpaceTable readFromSensor = this.DepthSensor.DepthToCameraSpaceTable;
        if (readFromSensor == null)
        {
            // This table is built from the already rotated size and fields of view, so it skips
            // the rotator that the sensor's table goes through below.
            readFromSensor = new DepthToCameraSpaceTable(Resolution.Width, Resolution.Height, HorizontalFov(), VerticalFov());
        }
        else
        {
            readFromSensor = this.GetRotator().Rotate(readFromSensor);
        }

        lock (this.lockObj)
        {
            this.DepthToCameraSpaceTable = readFromSensor;
        }

        return readFromSensor;
    }

    private readonly IDepthSensor DepthSensor;

    private IDepthToCameraSpaceTable DepthToCameraSpaceTable;

    private readonly int DataSizeBytes;
    private readonly double HFOV;
    private readonly double VFOV;

    private readonly Rotator DepthMapRotator_COMMIT;

    private readonly object lockObj = new object();
}
