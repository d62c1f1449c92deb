/*
 * Feeds a depth buffer, per-sensor calibration data and a camera pose to a compute effect that
 * writes four floats per pixel into one output texture, for one of several sensors chosen by
 * index. The constructor builds the effect, one buffer of rotated calibration data per sensor, the
 * output texture and default poses. Process then binds that sensor's calibration map, calibration
 * buffer, depth buffer and pose, and dispatches. Calibration maps are filled lazily from each
 * sensor's camera-space table. UpdateDepthRange can push new depth limits at any time.
 */
using System.Collections.Generic;
using System.Linq;
using SharpDX;
using SharpDX.Toolkit.Graphics;
using zalleLixDepthSensorCalibration;
using zalmeRa;
using Buffer = SharpDX.Toolkit.Graphics.Buffer;

sealed class DepthUnprojectEffect : DisposableComponent
{
    /// <summary>
    /// Four 32-bit floats per texel, used for both the output texture and the calibration maps, so
    /// each map texel holds the four floats laid out in BindCalibrationMap.
    /// </summary>
    static readonly PixelFormat TextureFormat = PixelFormat.R32G32B32A32.Float;

    readonly Effect effect;
    /// <summary>
    /// Thread-group counts for every dispatch, fixed at construction from the resolution.
    /// </summary>
    readonly Int3 dispatchSize;
    readonly Buffer[] calibrationBuffers;
    /// <summary>
    /// One texture shared by all sensors: every Process call writes into it and returns it, so a
    /// result must be used or copied before the next index is processed.
    /// </summary>
    readonly Texture2D outputTexture;

    readonly EffectParameter calibrationMapParameter;
    readonly EffectParameter positionParameter;
    readonly EffectParameter forwardParameter;
    readonly EffectParameter upParameter;
    readonly EffectParameter rightParameter;

    /// <summary>
    /// Per-sensor pose, indexed like calibrations; right is not stored but derived in Process.
    /// </summary>
    Vector3[] positions;
    Vector3[] forwards;
    Vector3[] ups;

    /// <summary>
    /// Maps are allocated lazily per sensor; calibrationTables remembers, by reference, which table
    /// each map was last filled from.
    /// </summary>
    readonly Texture2DBase[] calibrationMaps;
    readonly IDepthToCameraSpaceTable[] calibrationTables;
    readonly IReadOnlyList<DepthCalibration> calibrations;
    readonly cymeRo.Base.VideoSource.VideoResolution resolution;
    readonly GraphicsDevice device;
    readonly double fieldOfView;

    public DepthUnprojectEffect(SharpDXContext context, IReadOnlyList<DepthCalibration> calibrations, cymeRo.Base.VideoSource.VideoResolution resolution, double fieldOfView, SpecDepthSensorModel sensorModel, int dataLength, Size2 threadGroupSize, IReadOnlyList<byte[]> calibrationData)
    {
        this.calibrations = calibrations;
        this.resolution = resolution;
        device = context.Device;
        this.fieldOfView = fieldOfView;

        effect = SharpDXFactory.CreateEffect(disposeCollector, context, EncryptedResourceLoader.GetString(382285678));
        effect.Parameters[EncryptedResourceLoader.GetString(382330231)].SetValue(resolution.Width);
        effect.Parameters[EncryptedResourceLoader.GetString(382329990)].SetValue(resolution.Height);
        ToDispose(effect);

        // Integer division drops any remainder before GetDispatchSize sees it: 512x424 with 8x8
        // groups gives 64x53, and 512x420 would give 64x52.
        var threadCount = new Int3(resolution.Width / threadGroupSize.Width, resolution.Height / threadGroupSize.Height, 1);
        dispatchSize = EffectExtensions.GetDispatchSize(effect, threadCount);

        calibrationBuffers = new Buffer[calibrationData.Count];

        // One scratch array, sized for the longest entry, is reused for every sensor; calibrations
        // must have at least as many entries as calibrationData, since the loop indexes both by i.
        byte[] rotatedData = new byte[calibrationData.Max(x => x.Length)];

        for (int i = 0; i < calibrationBuffers.Length; i++)
        {
            // Only the first dataLength bytes of each entry are rotated, but the whole scratch
            // array is passed to the buffer whatever dataLength is.
            calibrations[i].GetRotator().RotateTo(calibrationData[i], 0, dataLength, rotatedData, 0);
            calibrationBuffers[i] = SharpDXFactory.CreateImmutableBuffer(disposeCollector, effect.GraphicsDevice, rotatedData, 4);
        }

        outputTexture = SharpDXFactory.AllocTexture2D(disposeCollector, device, resolution.Width, resolution.Height, TextureFormat, TextureFlags.ShaderResource | TextureFlags.UnorderedAccess, 1, SharpDX.Direct3D11.ResourceUsage.Default);
        ToDispose(outputTexture);
        effect.Parameters[EncryptedResourceLoader.GetString(382285689)].SetResource(outputTexture);

        // Kinect and Xtion set one shader flag and Kinect2 sets another; any other model sets
        // neither.
        if (sensorModel == SpecDepthSensorModel.Kinect || sensorModel == SpecDepthSensorModel.Xtion)
            effect.Parameters[EncryptedResourceLoader.GetString(382285452)].SetValue(true);
        else if (sensorModel == SpecDepthSensorModel.Kinect2)
            effect.Parameters[EncryptedResourceLoader.GetString(382285468)].SetValue(true);

        // Parameter handles are looked up once here and reused on every Process call.
        calibrationMapParameter = effect.Parameters[EncryptedResourceLoader.GetString(382285478)];
        positionParameter = effect.Parameters[EncryptedResourceLoader.GetString(382285488)];
        forwardParameter = effect.Parameters[EncryptedResourceLoader.GetString(382285531)];
        upParameter = effect.Parameters[EncryptedResourceLoader.GetString(382285549)];
        rightParameter = effect.Parameters[EncryptedResourceLoader.GetString(382285540)];

        InitializeAxes(calibrations.Count);

        calibrationTables = new IDepthToCameraSpaceTable[calibrations.Count];
        calibrationMaps = new Texture2DBase[calibrations.Count];

        // Starts with a 1.7 subject height until the caller sets another.
        UpdateDepthRange(1.7f);
    }

    public Texture2D Process(Buffer depthBuffer, int index)
    {
        // Runs first so the bound calibration map belongs to this index before the dispatch below.
        BindCalibrationMap(index);

        effect.Parameters[EncryptedResourceLoader.GetString(382309951)].SetResource(calibrationBuffers[index]);
        effect.Parameters[EncryptedResourceLoader.GetString(382285050)].SetResource(depthBuffer);

        positionParameter.SetValue(positions[index]);

        Vector3 forward = forwards[index];
        Vector3 up = ups[index];
        // With the default pose (forward -Z, up +Y) the cross product gives right = +X; forward
        // and up are used as given, without normalising.
        Vector3 right = Vector3.Cross(forward, up);

        forwardParameter.SetValue(forward);
        upParameter.SetValue(up);
        rightParameter.SetValue(right);

        // Every parameter set above must be in place before this call, which runs the effect over
        // dispatchSize groups.
        EffectExtensions.ApplyAndDispatch(effect, dispatchSize);

        return outputTexture;
    }

    public void BindCalibrationMap(int index)
    {
        IDepthToCameraSpaceTable table = calibrations[index].GetCameraSpaceTable();

        // A missing table or one of another size is ignored and the previously bound map stays in use.
        if (table == null || (table.Width != resolution.Width || table.Height != resolution.Height))
            return;

        // The map is rebuilt only when the table object differs from the one last used or no map
        // exists yet, so a table whose contents change in place keeps the old map.
        if (table != calibrationTables[index] || calibrationMaps[index] == null)
        {
            if (calibrationMaps[index] == null)
            {
                calibrationMaps[index] = SharpDXFactory.AllocTexture2D(disposeCollector, device, resolution.Width, resolution.Height, TextureFormat, TextureFlags.ShaderResource, 1, SharpDX.Direct3D11.ResourceUsage.Dynamic);
                ToDispose(calibrationMaps[index]);
            }

            // Four floats per texel to match TextureFormat; 512x424 gives 868,352 floats.
            float[] mapData = new float[resolution.Width * resolution.Height * 4];

            calibrationTables[index] = table;

            zalleLixMath.Vector2d[] points = table.AsArray;

            int offset = 0;

            // Each point fills one texel: X goes in the first channel and Y in the second, and the
            // skip of 2 leaves the other two channels at zero.
            for (int i = 0; i < points.Length; i++)
            {
                zalleLixMath.Vector2d point = points[i];
                mapData[offset++] = (float)point.X;
                mapData[offset++] = (float)point.Y;
                offset += 2;
            }

            calibrationMaps[index].SetData(mapData);
        }

        // Rebinds the map on every call, even when nothing was rebuilt.
        calibrationMapParameter.SetResource(calibrationMaps[index]);
    }

    /// <summary>
    /// Stores the pose for one sensor; it takes effect on the next Process call with that index.
    /// </summary>
    public void SetAxes(int index, zalleLixMath.Vector3d position, zalleLixMath.Vector3d forward, zalleLixMath.Vector3d up)
    {
        positions[index] = ToVector3(position);
        forwards[index] = ToVector3(forward);
        ups[index] = ToVector3(up);
    }

    static void ComputeDepthRange(double fieldOfView, float subjectHeight, out float minDepth, out float maxDepth)
    {
        maxDepth = 6f;
        // The depth at which the view spans 80% of the subject height; the maximum is fixed at 6.
        // With fieldOfView = π/2 (radians, as Math.Tan takes) and height 1.7, tan(π/4) = 1 gives
        // 0.8·1.7/2 = 0.68.
        minDepth = (float)(0.8 * subjectHeight / (2d * System.Math.Tan(fieldOfView / 2d)));
    }

    public void UpdateDepthRange(float subjectHeight)
    {
        float minDepth, maxDepth;

        ComputeDepthRange(fieldOfView, subjectHeight, out minDepth, out maxDepth);

        effect.Parameters[EncryptedResourceLoader.GetString(382285560)].SetValue(maxDepth);
        effect.Parameters[EncryptedResourceLoader.GetString(382285313)].SetValue(minDepth);
    }

    Vector3 ToVector3(zalleLixMath.Vector3d value)
    {
        return new Vector3((float)value.X, (float)value.Y, (float)value.Z);
    }

    /// <summary>
    /// Called once from the constructor; every sensor starts at the origin looking down -Z with +Y
    /// up.
    /// </summary>
    void InitializeAxes(int count)
    {
        positions = new Vector3[count];
        forwards = new Vector3[count];
        ups = new Vector3[count];

        for (int i = 0; i < count; i++)
            SetAxes(i, zalleLixMath.Vector3d.Zero, -zalleLixMath.Vector3d.UnitZ, zalleLixMath.Vector3d.UnitY);
    }
}
