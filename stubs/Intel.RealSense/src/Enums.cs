// Stand-in for the Intel RealSense SDK 2 .NET wrapper's enumerations: only the members cymeRo.RealSense2 names
// (and the filter options the simulated processing blocks offer).
namespace Intel.RealSense
{
    public enum CameraInfo
    {
        Name,
        SerialNumber,
        FirmwareVersion,
        RecommendedFirmwareVersion,
        PhysicalPort,
        ProductId,
        UsbTypeDescriptor,
    }

    public enum Option
    {
        BacklightCompensation,
        Exposure,
        WhiteBalance,
        EnableAutoExposure,
        EnableAutoWhiteBalance,
        VisualPreset,
        LaserPower,
        EmitterEnabled,
        AutoExposureMode,
        PowerLineFrequency,
        AutoExposurePriority,
        FilterMagnitude,
        FilterSmoothAlpha,
        FilterSmoothDelta,
        StereoBaseline,
        AutoExposureConvergeStep,
        AmbientLight,
        SensorMode,
        HdrEnabled,
        HdrSequenceSize,
        HdrSequenceIndex,
        HdrConditionalEnabled,
        HdrConditionalExposureThreshold,
        HdrConditionalGainThreshold,
    }

    public enum Stream
    {
        Any,
        Depth,
        Color,
    }

    public enum Format
    {
        Any,
        Z16,
        Yuyv,
        Rgb8,
        Bgr8,
    }

    public enum Extension
    {
        DepthSensor,
        ColorSensor,
    }

    public enum Distortion
    {
        None,
        ModifiedBrownConrady,
        InverseBrownConrady,
        Ftheta,
    }
}
