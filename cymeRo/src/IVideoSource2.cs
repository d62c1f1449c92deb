using zalleLixDepthSensorCalibration;

internal interface IVideoSource2
{
    VideoRotation VideoRotation { get; }
    int GetWidth();
    int GetHeight();
    /// <summary>
    /// Null rate or duration means unknown.
    /// </summary>
    double? GetFrameRate();
    double? GetDuration();
    PixelBufferPair Background { get; }
    int GetFrameCount();
    /// <summary>
    /// Gives the source this one derives from.
    /// </summary>
    IVideoSource2 GetParentSource();
}
