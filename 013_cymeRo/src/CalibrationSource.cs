using zalleLixDepthSensorCalibration;

internal sealed partial class CalibrationSource : IBackgroundHolder
{
    private readonly PixelBufferPair background;
    private readonly SpecDepthSensorModel sensorModel;
    private readonly bool isActive;

    public CalibrationSource(PixelBufferPair background, string sensorName)
    {
        this.background = background;
        sensorModel = DepthSensorsSpecifity.GetSpecModel(sensorName);
    }

    public PixelBufferPair Background
    {
        get
        {
            return background;
        }
    }

    public SpecDepthSensorModel GetSensorModel()
    {
        return sensorModel;
    }

    public bool IsActive()
    {
        return isActive;
    }

    /// <summary>
    /// Convenience overload that discards the elapsed time reported by the full overload.
    /// </summary>
    public void Process(byte[] source, int size, byte[] result)
    {
        double elapsed;
        Process(source, size, result, out elapsed);
    }
}
