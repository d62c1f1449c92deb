/*
 * Runs a GPU effect that undistorts and scales a texture of one fixed size using camera
 * intrinsics, writing the result into an output texture this component owns. Calibration, scale
 * and border colour are stored on the CPU side and marked dirty when set. Apply pushes only the
 * dirty groups into effect parameters, binds the source and dispatches over the full size. The
 * effect, output texture and sampler states are created with disposal helpers tied to the
 * component.
 */
using zalmeRa;
using cytaRia;
using SharpDX.Toolkit.Graphics;
using static zalmeRa.SharpDXFactory;

internal sealed class LensCorrectionFilter : zalmeRa.DisposableComponent
{
    /// <summary>
    /// Source textures and calibrations must match this size exactly, and it is also the dispatch
    /// extent.
    /// </summary>
    readonly SharpDX.Size2 Size;
    readonly Effect DistortAndScaleEffect;
    readonly Texture2D OutputTexture;
    readonly EffectParameter NormalizedImageEffectParameter;

    bool isDerivedParametersDirty;
    bool isBorderColorParameterDirty;
    CameraIntrinsics2 calibrationResult;
    double scale;
    SharpDX.Color borderColor = SharpDX.Color.Transparent;

    public LensCorrectionFilter
        (zalmeRa.SharpDXContext sharpDXContext, int largestBoundingWidth, int largestBoundingHeight)
    {
        this.Size = new SharpDX.Size2(largestBoundingWidth, largestBoundingHeight);
        DistortAndScaleEffect = CreateEffect(disposeCollector, sharpDXContext, EncryptedResourceLoader.GetString(382330215));
        DistortAndScaleEffect.Parameters["Width"].SetValue(largestBoundingWidth);
        DistortAndScaleEffect.Parameters["Height"].SetValue(largestBoundingHeight);
        OutputTexture = CreateOutputTexture(disposeCollector, sharpDXContext.Device, largestBoundingWidth, largestBoundingHeight);
        DistortAndScaleEffect.Parameters["OutputTexture"].SetResource(
            OutputTexture);
        // Starts dirty so the first Apply builds a sampler with the default transparent border
        // even if SetBorderColor is never called.
        this.isBorderColorParameterDirty = true;
        // Cached because the source texture is rebound to this parameter on every Apply.
        this.NormalizedImageEffectParameter = DistortAndScaleEffect.Parameters["NormalizedImage"];
    }


    /*  Core Public Interface  */

    public CameraIntrinsics2 CalibrationResult
    {
        get { return calibrationResult; }
        set
        {
            // Null is accepted and clears the calibration; a non-null 1280x720 calibration on a
            // filter built for 1920x1080 throws before any field changes.
            if (value != null && (value.Width() != Size.Width || value.Height() != Size.Height))
                throw new System.ArgumentOutOfRangeException($"{nameof(value)}",
                    typeof(CameraIntrinsics2).Name + "'s resolution doesn't match");
            calibrationResult = value;
            isDerivedParametersDirty = true;
        }
    }

    /// <summary>
    /// Scale only reaches the effect together with the calibration values, so it has no effect
    /// while CalibrationResult is null.
    /// </summary>
    public double Scale { get => scale; set { scale = value; isDerivedParametersDirty = true; } }

    public SharpDX.Color GetBorderColor() => borderColor;

    public void SetBorderColor(SharpDX.Color borderColor)
    {
        this.borderColor = borderColor;
        this.isBorderColorParameterDirty = true;
    }

    public Texture2DBase Apply(Texture2DBase sourceTexture)
    {
        // Only an exact match passes: a 1920x1080 texture on a 1920x1088 filter throws before any
        // parameter is touched.
        if (sourceTexture.Width != Size.Width || sourceTexture.Height != Size.Height)
            throw new System.ArgumentOutOfRangeException
            (
                $"{nameof(sourceTexture)}.{nameof(SharpDX.Toolkit.Graphics.Texture2D.Width)}"
                +
                $"{nameof(sourceTexture)}.{nameof(SharpDX.Toolkit.Graphics.Texture2D.Height)}",
                "SharpDXOutputVideoSource's resolutions must match source texture's resolution"
            );

        // Parameters and sampler are updated before the source is bound and the effect dispatched,
        // so the dispatch sees current values.
        UpdateDerivedParametersOnDirty();
        UpdateBorderColorOnDirty();
        NormalizedImageEffectParameter.SetResource(sourceTexture);
        DistortAndScaleEffect.ApplyAndDispatchAuto(Size.Width, Size.Height);

        // The same texture is returned every call, so the next Apply overwrites the previous
        // result.
        return this.OutputTexture;
    }


    /*  Internal Trivial Procedures  */

    void UpdateDerivedParametersOnDirty()
    {
        // With no calibration the flag is still cleared below, so the effect keeps its old values;
        // a Scale set meanwhile is pushed later, because assigning CalibrationResult marks the
        // flag dirty again.
        if (isDerivedParametersDirty && CalibrationResult != null)
        {
            DistortAndScaleEffect.Parameters["FocalLengthPixels"]
                .SetValue((float)CalibrationResult.FocalLengthPixels);
            DistortAndScaleEffect.Parameters["PrincipalPoint"]
                .SetValue
                (
                    new SharpDX.Vector2
                        ((float)CalibrationResult.PrincipalPointX, (float)CalibrationResult.PrincipalPointY)
                );
            // The four distortion coefficients are packed K1 to K4 into the vector's x, y, z and w
            // components.
            DistortAndScaleEffect.Parameters["Distortion"]
                .SetValue
                (
                    new SharpDX.Vector4
                    (
                        (float)CalibrationResult.DistortionK1,
                        (float)CalibrationResult.DistortionK2,
                        (float)CalibrationResult.DistortionK3,
                        (float)CalibrationResult.DistortionK4
                    )
                );
            DistortAndScaleEffect.Parameters["PixelAspectRatio"].SetValue((float)CalibrationResult.PixelAspectRatio);
            DistortAndScaleEffect.Parameters["PixelShear"].SetValue((float)CalibrationResult.PixelShear);
            DistortAndScaleEffect.Parameters["Scale"].SetValue((float)this.Scale);
        }

        isDerivedParametersDirty = false;
    }

    void UpdateBorderColorOnDirty()
    {
        if (this.isBorderColorParameterDirty)
        {
            // The old sampler is disposed and a new one created, because a Direct3D 11 sampler
            // state is immutable and its border colour is fixed at creation.
            DistortAndScaleEffect.Parameters["NormalizedImageSampler"].GetResource<SharpDX.Toolkit.Graphics.SamplerState>().SafeDispose();
            // Border addressing on every axis makes samples that fall outside the source return
            // the border colour instead of clamped or wrapped edge pixels.
            var samplerStateDescription = new SharpDX.Direct3D11.SamplerStateDescription
            {
                Filter = SharpDX.Direct3D11.Filter.MinMagMipLinear,
                AddressU = SharpDX.Direct3D11.TextureAddressMode.Border,
                AddressV = SharpDX.Direct3D11.TextureAddressMode.Border,
                AddressW = SharpDX.Direct3D11.TextureAddressMode.Border,
                BorderColor = (SharpDX.Color4)this.GetBorderColor(),
            };
            var normalizedImageSamplerState = ToDispose(SharpDX.Toolkit.Graphics.SamplerState.New(DistortAndScaleEffect.GraphicsDevice, samplerStateDescription));
            DistortAndScaleEffect.Parameters["NormalizedImageSampler"].SetResource(normalizedImageSamplerState);
        }

        isBorderColorParameterDirty = false;
    }
}
