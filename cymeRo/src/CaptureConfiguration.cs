/*
 * Stores capture settings (frame size, rotation, fields of view, model name, ground plane,
 * skeleton model and a depth-to-camera-space table) behind plain getters and setters, and builds
 * an upright copy from them. CloneAndRotate reads the current rotation and uses it to turn size,
 * field of view and calibration together, so the three stay consistent in the copy. Name, ground
 * plane and skeleton model go to the copy unchanged.
 */
using zalleLixDepthSensorCalibration;

sealed class CaptureConfiguration
{
    int width;
    int height;
    VideoRotation rotation;
    /// <summary>
    /// Fields of view may be null, and nothing here checks them before they are swapped.
    /// </summary>
    double? horizontalFieldOfView;
    double? verticalFieldOfView;
    string modelName;
    zalleLixMath.Plane groundPlane;
    zalleLixSkeletonModels.SkeletonModel? skeletonModel;
    /// <summary>
    /// Holds the table in the current orientation; CloneAndRotate gives the copy the table returned
    /// by the rotator in its place.
    /// </summary>
    IDepthToCameraSpaceTable calibration;

    public int GetWidth()
    {
        return width;
    }

    public void SetWidth(int value)
    {
        width = value;
    }

    public int GetHeight()
    {
        return height;
    }

    public void SetHeight(int value)
    {
        height = value;
    }

    public VideoRotation GetRotation()
    {
        return rotation;
    }

    public void SetRotation(VideoRotation value)
    {
        rotation = value;
    }

    public double? GetHorizontalFieldOfView()
    {
        return horizontalFieldOfView;
    }

    public void SetHorizontalFieldOfView(double? value)
    {
        horizontalFieldOfView = value;
    }

    public double? GetVerticalFieldOfView()
    {
        return verticalFieldOfView;
    }

    public void SetVerticalFieldOfView(double? value)
    {
        verticalFieldOfView = value;
    }

    public string ModelName
    {
        get { return modelName; }
        set { modelName = value; }
    }

    public zalleLixMath.Plane GetGroundPlane()
    {
        return groundPlane;
    }

    public void SetGroundPlane(zalleLixMath.Plane value)
    {
        groundPlane = value;
    }

    public zalleLixSkeletonModels.SkeletonModel? GetSkeletonModel()
    {
        return skeletonModel;
    }

    public void SetSkeletonModel(zalleLixSkeletonModels.SkeletonModel? value)
    {
        skeletonModel = value;
    }

    public IDepthToCameraSpaceTable GetCalibration()
    {
        return calibration;
    }

    public void SetCalibration(IDepthToCameraSpaceTable value)
    {
        calibration = value;
    }

    /// <summary>
    /// Produces an upright copy: size, field of view and calibration are turned by the current
    /// rotation so the result has no rotation left.
    /// </summary>
    public CaptureConfiguration CloneAndRotate()
    {
        var result = new CaptureConfiguration();

        // The copy's size, field of view and calibration are already turned, so keeping the old
        // rotation here would make users turn them a second time.
        result.SetRotation(VideoRotation.None);
        result.ModelName = ModelName;
        // Ground plane and skeleton model are passed over as they are, with no rotation applied.
        result.SetGroundPlane(GetGroundPlane());
        result.SetSkeletonModel(GetSkeletonModel());

        // Rotations that swap axes swap width and height, e.g. 640 by 480 becomes 480 by 640.
        var size = VideoRotationExtensions.SwapHorizontalAndVerticalIfNeeded(GetRotation(), GetWidth(), GetHeight());
        result.SetWidth(size.Item1);
        result.SetHeight(size.Item2);

        // Fields of view swap just as the size does, e.g. horizontal 60 and vertical 45 become 45
        // and 60.
        var fieldOfView = VideoRotationExtensions.SwapHorizontalAndVerticalIfNeeded(GetRotation(), GetHorizontalFieldOfView(), GetVerticalFieldOfView());
        result.SetHorizontalFieldOfView(fieldOfView.Item1);
        result.SetVerticalFieldOfView(fieldOfView.Item2);

        // The rotator uses the unrotated width and height, since those describe the source table.
        result.SetCalibration(new Rotator(GetRotation(), GetWidth(), GetHeight()).Rotate(GetCalibration()));

        // The original keeps its rotation and values, so only the returned copy is upright.
        return result;
    }
}
