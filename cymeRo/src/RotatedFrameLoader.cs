using SharpDX.Toolkit.Graphics;

using zalleLixDepthSensorCalibration;

using cymeRo.Rendering.SharpDX;

/// <summary>
/// Sample frame loading with preceding optional rotation of the texture using
/// specified rotator, if any.
/// </summary>
internal sealed class RotatedFrameLoader
    : SimpleFrameLoader
{
    /// <summary>
    /// Row length of the rotated image, which can differ from the source stride passed to the base
    /// class.
    /// </summary>
    private readonly int extendedStride;
    private readonly byte[] rotationBuffer;
    private Rotator rotator;

    /// <summary>
    /// Initializes new instance of the <see cref="RotatedFrameLoader" /> with the
    /// specified parameters.
    /// </summary>
    /// <param name="device">Device used to render sample images or videos with.</param>
    /// <param name="stride">Number of bytes in one row of the source image
    /// with correctly aligned.</param>
    /// <param name="extendedStride">Number of bytes in one row of the rotated image.</param>
    public RotatedFrameLoader(GraphicsDevice device, int stride, int extendedStride)
        : base(device, stride)
    {
        this.extendedStride = extendedStride;
        // One scratch buffer is reused for every rotated frame, sized from the source stride.
        this.rotationBuffer = new byte[stride];
    }

    /// <summary>
    /// Gets current rotator.
    /// </summary>
    public Rotator CurrentRotator()
    {
        return this.rotator;
    }

    /// <summary>
    /// Sets current rotator.
    /// </summary>
    public void SetRotator(Rotator value)
    {
        this.rotator = value;
    }

    /// <summary>
    /// Loads the specified frame of video or sample   image. Performs texture
    /// rotation with the specified rotator, if not null.
    /// </summary>
    /// <param name="buffer">Source frame data.</param>
    /// <param name="offset">The position, at which valid frame data starts.</param>
    /// <param name="count">The number of valid frame data bytes.</param>
    /// <returns>The buffer, which can be directly rendered.</returns>
    public override Buffer LoadFrame(byte[] buffer, int offset, int count)
    {
        var currentRotator = this.CurrentRotator();
        // With no rotator set, the frame passes straight to the base loader unchanged.
        if (currentRotator == null)
        {
            return (base.LoadFrame(buffer, offset, count));
        }

        // Rotation writes into the shared scratch buffer, so concurrent calls on the same loader
        // would overwrite each other's frame.
        currentRotator.RotateTo(
            buffer, offset, this.extendedStride, this.rotationBuffer, 0);
        // The byte count stays the caller's original count even though the data now comes from the
        // rotated buffer at offset zero.
        return (base.LoadFrame(this.rotationBuffer, 0, count));
    }
}
