using System;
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
    public void SubtractBackground(byte[] source, int size, byte[] result)
    {
        double elapsed;
        SubtractBackground(source, size, result, out elapsed);
    }

    /// <summary>
    /// A depth sample is background unless it is nearer than the stored background by more than the sensor's
    /// threshold; background samples become 0 (no depth). The out value is the share of samples marked.
    /// </summary>
    public void SubtractBackground(byte[] source, int size, byte[] result, out double matchRatio)
    {
        float threshold = DepthSensorsSpecifity.GetThresholdShiftForBackgroundSubtraction(sensorModel);
        byte[] reference = background.primary;
        int samples = size / 2;
        int matched = 0;
        for (int i = 0; i < samples; i++)
        {
            int depth = BitConverter.ToUInt16(source, i * 2);
            int backgroundDepth = BitConverter.ToUInt16(reference, i * 2);
            if (backgroundDepth != 0 && (depth == 0 || depth >= backgroundDepth - threshold))
            {
                matched++;
                result[i * 2] = 0;
                result[i * 2 + 1] = 0;
            }
            else if (result != source)
            {
                result[i * 2] = source[i * 2];
                result[i * 2 + 1] = source[i * 2 + 1];
            }
        }
        matchRatio = samples == 0 ? 0 : (double)matched / samples;
    }
}
