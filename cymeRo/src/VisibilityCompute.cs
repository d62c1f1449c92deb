/*
 * Runs a compute effect over a texture in square tiles and reads back how many Vector4 entries its
 * append buffer holds. The constructor picks a technique and a tile size of 4 or 8, sizes the
 * append buffer from resolution and bits per pixel, and seeds each bone's W weight. Callers set
 * bone data with SetRay, upload it and empty the buffer with ClearState, then call Process per
 * player, which dispatches one thread group per tile and stores the read-back count.
 */
using System;
using System.Diagnostics;

using zalmeRa;
using cymeRo.Base.VideoSource;

using SharpDX;
using SharpDX.Toolkit.Graphics;

/// <summary>
/// Runs a compute effect over a source texture and appends the produced points to a
/// structured buffer, counting them per player.
/// </summary>
public sealed class VisibilityCompute
    : DisposableComponent
{
    public static readonly bool IsEnabled = true;

    private readonly Effect effect;
    private readonly EffectParameter resourceParameter;
    private readonly GraphicsDevice device;
    private readonly int imageBitsPerPixel;
    private Buffer<Vector4> appendBuffer;
    private Vector4[] bufferDefinition;
    /// <summary>
    /// One-element staging buffer through which the append counter is copied back to the CPU.
    /// </summary>
    private readonly Buffer<uint> secondaryBuffer;
    private int positionInputLength;
    private int pixelDensityNumerator;
    private int zShift;
    private int pixelDensityNumeratorSlices;
    /// <summary>
    /// Slot 0 is zeroed by ClearState; slot player + 1 holds that player's last count, so players 0
    /// to 3 fit.
    /// </summary>
    private uint[] lastViewCount;
    private int viewCount = 0;
    /// <summary>
    /// Four bones: XYZ set by SetRay, W the weight from ComputeBoneWeight; both arrays reach the
    /// effect only in ClearState.
    /// </summary>
    private Vector4[] Bones = new Vector4[4];
    private Vector3[] BoneVelocities = new Vector3[4];

    public VisibilityCompute(
        SharpDXContext context,
        VideoResolution resolution,
        int imageBitsPerPixel,
        bool extended,
        double verticalFov)
    {
        this.device = context.Device;
        this.imageBitsPerPixel = imageBitsPerPixel;

        this.effect = SharpDXFactory.CreateEffect(
            this.disposeCollector, context, EncryptedResourceLoader.GetString(382284989));
        this.effect.Parameters[EncryptedResourceLoader.GetString(382285017)].SetValue(false);
        this.resourceParameter = this.effect.Parameters[EncryptedResourceLoader.GetString(382285050)];
        this.effect.Parameters[EncryptedResourceLoader.GetString(382284814)].SetValue(2u);
        // The next parameter is computed with this tile size of 4 before the extended branch
        // changes it, so it is 4 * 4 / 4 = 4 in both modes.
        this.UpdatePixelDensityNumerator(4);

        this.effect.Parameters[EncryptedResourceLoader.GetString(382284828)].SetValue((this.pixelDensityNumerator * this.pixelDensityNumerator) / 4);

        if (extended)
        {
            this.effect.CurrentTechnique = this.effect.Techniques[EncryptedResourceLoader.GetString(382284863)];
            this.UpdatePixelDensityNumerator(8);
        }
        else
        {
            this.effect.CurrentTechnique = this.effect.Techniques[EncryptedResourceLoader.GetString(382284878)];
            this.UpdatePixelDensityNumerator(4);
        }

        // Element count is width * height * bpp / (tile * 4); 640x480 at 2 bpp gives 38400 with
        // tile 4 and 19200 with tile 8.
        this.InitPositionInputBuffer(
            (resolution.Width *
                resolution.Height *
                imageBitsPerPixel) / (this.pixelDensityNumerator * 4));

        // Group counts round up so partial tiles are covered: width 642 with tile 4 gives 161
        // groups.
        this.zShift = (int)Math.Ceiling((double)(resolution.Width / (float)this.pixelDensityNumerator));
        this.pixelDensityNumeratorSlices = (int)Math.Ceiling((double)(resolution.Height / (float)this.pixelDensityNumerator));

        this.InitProjectionBuffer(
            SharpDXFactory.AllocBufferStructuredAppend<Vector4>(this.disposeCollector, this.device, this.GetElementCount()));

        this.effect.Parameters[EncryptedResourceLoader.GetString(382284892)].SetResource(this.GetOutputBuffer());

        this.bufferDefinition = new Vector4[this.GetOutputBuffer().ElementCount];

        this.secondaryBuffer = SharpDXFactory.AllocBuffer<uint>(
            this.disposeCollector,
            this.device,
            1,
            BufferFlags.None,
            SharpDX.Direct3D11.ResourceUsage.Staging);

        this.lastViewCount = new uint[5];

        // The weight uses the final tile size, so extended mode doubles it.
        this.SetBoneWeightInitialValue(
            ComputeBoneWeight(this.pixelDensityNumerator, resolution.Height, verticalFov));
    }

    public Buffer<Vector4> GetOutputBuffer()
    {
        return this.appendBuffer;
    }

    private void InitProjectionBuffer(Buffer<Vector4> value)
    {
        this.appendBuffer = value;
    }

    public int GetElementCount()
    {
        return this.positionInputLength;
    }

    private void InitPositionInputBuffer(int value)
    {
        this.positionInputLength = value;
    }

    public int GetTileSize()
    {
        return this.pixelDensityNumerator;
    }

    private void UpdatePixelDensityNumerator(int value)
    {
        this.pixelDensityNumerator = value;
    }

    public uint[] GetCounts()
    {
        return this.lastViewCount;
    }

    public int GetVisibleCount()
    {
        return this.viewCount;
    }

    private void UpdateViewCount(int value)
    {
        this.viewCount = value;
    }

    public void ClearState()
    {
        // Zeros the buffer and its append counter so the next Process starts from empty; SetRay
        // changes take effect only when this uploads the bone arrays.
        this.device.Clear((SharpDX.Direct3D11.UnorderedAccessView)this.GetOutputBuffer(), Int4.Zero);
        this.GetOutputBuffer().ResetCounter(this.device);

        this.lastViewCount[0] = 0;

        this.effect.Parameters[EncryptedResourceLoader.GetString(382284909)].SetValue(this.Bones);
        this.effect.Parameters[EncryptedResourceLoader.GetString(382285696)].SetValue(this.BoneVelocities);
    }

    public void SetRay(int i, zalleLixMath.Vector3d loc, zalleLixMath.Vector3d speed)
    {
        Bones[i].X = (float)loc.X;
        Bones[i].Y = (float)loc.Y;
        Bones[i].Z = (float)loc.Z;

        // Velocities are stored only at one bit per pixel, scaled by 0.05; otherwise earlier
        // values stay.
        if (imageBitsPerPixel == 1)
        {
            BoneVelocities[i].X = (float)(0.05 * speed.X);
            BoneVelocities[i].Y = (float)(0.05 * speed.Y);
            BoneVelocities[i].Z = (float)(0.05 * speed.Z);
        }
    }

    public void Process(Texture2DBase source, int player)
    {
        this.device.ResetTargets();
        this.resourceParameter.SetResource(source);

        uint viewsCount = 0;

        effect.Parameters[EncryptedResourceLoader.GetString(382312168)].SetValue(player);
        effect.ApplyAndDispatch(new Int3(zShift, pixelDensityNumeratorSlices, 1));

        // Copies the append counter through the staging buffer; the same count also becomes
        // GetVisibleCount.
        this.GetOutputBuffer().GetStructuresCount(device, secondaryBuffer, ref viewsCount);
        this.lastViewCount[player + 1] = viewsCount;

        this.UpdateViewCount((int)viewsCount);
    }

    private static float ComputeBoneWeight(int tileSize, float pixelHeight, double verticalFov)
    {
        // tan(fov/2) * 2 * 1.41 * tile / height; a 90-degree fov in radians, tile 4 and height 480
        // give about 0.0235.
        return (float)(Math.Tan(verticalFov / 2d) * 2d * 1.41f * tileSize / pixelHeight);
    }

    /// <summary>
    /// Sets the initial weight of every bone.
    /// </summary>
    private void SetBoneWeightInitialValue(float weight)
    {
        // Overwrites W only, keeping any position set, and traces the weight once per bone.
        for (int i = 0; i < this.Bones.Length; i++)
        {
            this.Bones[i].W = weight;
            Trace.TraceInformation(EncryptedResourceLoader.GetString(382285767), weight);
        }
    }
}
