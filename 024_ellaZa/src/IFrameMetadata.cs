using zalleLixDepthSensorCalibration;
using cytaRia.Imaging;

internal interface IFrameMetadata
{
    VideoRotation GetRotation();
    int GetWidth();
    int GetHeight();
    double? GetMinDepth();
    double? GetMaxDepth();
    ByteArrayPair GetData();
    int GetStride();
    IFrameMetadata GetOriginal();
}

internal interface IChromaMetadata : IFrameMetadata
{
    YuvFormat GetChromaFormat();
}

internal interface IOptionalIndexMetadata : IFrameMetadata
{
    int? GetOptionalIndex();
}

internal interface IPixelFormatMetadata : IFrameMetadata
{
    BitmapFormat GetFormat();
}

internal interface IBayerBitsMetadata : IFrameMetadata
{
    BayerPattern GetBayerPattern();
    int GetBitsPerSample();
}

internal interface IBayerFrameMetadata : IFrameMetadata
{
    BayerPattern GetBayerPattern();
}

internal interface IDepthCalibration : IFrameMetadata
{
    IDepthToColorApproximation GetColorApproximation();
    IDepthToCameraSpaceTable GetCameraSpaceTable();
}
