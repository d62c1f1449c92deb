/// <summary>
/// Finds the scale at which the undistorted image shows as much of the source as it can with no border: the
/// smallest scale (within the 0.1 to 10 that can be saved) at which every edge pixel of the undistorted image
/// still comes from inside the source.
/// </summary>
internal sealed class CalibrationScaler
{
    private readonly CameraUndistorter undistorter;

    public CalibrationScaler(CameraIntrinsics2 calibrationResult)
    {
        undistorter = new CameraUndistorter(calibrationResult);
    }

    public double FindThreshold()
    {
        double low = 0.1, high = 10;
        if (HasNoBorder(low))
            return low;
        for (int i = 0; i < 40; i++)
        {
            var middle = 0.5 * (low + high);
            if (HasNoBorder(middle))
                high = middle;
            else
                low = middle;
        }
        return high;
    }

    private bool HasNoBorder(double scale)
    {
        undistorter.Scale = scale;
        int w = undistorter.CalibrationResult.Width(), h = undistorter.CalibrationResult.Height();
        for (int i = 0; i < w; i++)
            if (!IsInside(i, 0) || !IsInside(i, h - 1))
                return false;
        for (int i = 0; i < h; i++)
            if (!IsInside(0, i) || !IsInside(w - 1, i))
                return false;
        return true;
    }

    private bool IsInside(double x, double y)
    {
        undistorter.Distort(x, y, out var sx, out var sy);
        return sx >= 0 && sy >= 0 && sx <= undistorter.CalibrationResult.Width() - 1 && sy <= undistorter.CalibrationResult.Height() - 1;
    }
}
