using zalleLixDepthSensorCalibration;

internal interface IVideoSource2
{
    VideoRotation VideoRotation { get; }
    int GetWidth();
    int GetHeight();
    /// <summary>
    /// A null field of view means unknown.
    /// </summary>
    double? GetHorizontalFieldOfView();
    double? GetVerticalFieldOfView();
    PixelBufferPair Background { get; }
    int GetFrameCount();
    /// <summary>
    /// Gives the source this one derives from.
    /// </summary>
    IVideoSource2 GetParentSource();
}
