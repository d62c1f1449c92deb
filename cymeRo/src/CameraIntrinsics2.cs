/*
 * Holds a camera's fixed intrinsic parameters (image size, focal length in pixels, principal
 * point, four distortion coefficients, pixel aspect ratio and shear) and derives field-of-view
 * angles from them. Each FOV method picks an image extent and hands it, together with a scale, to
 * one shared helper that turns it into degrees with the pinhole relation. Only the image size and
 * the focal length enter the FOV. The principal point, distortion, aspect ratio and shear are
 * stored and exposed but play no part in it.
 */
using System;

internal sealed class CameraIntrinsics2
{
    private readonly int _width;
    private readonly int _height;
    private readonly double _focalLengthPixels;
    private readonly double _principalPointX;
    private readonly double _principalPointY;
    private readonly double _distortionK1;
    private readonly double _distortionK2;
    private readonly double _distortionK3;
    private readonly double _distortionK4;
    private readonly double _pixelAspectRatio;
    private readonly double _pixelShear;

    public int Width() => _width;
    public int Height() => _height;
    public double FocalLengthPixels => _focalLengthPixels;
    public double PrincipalPointX => _principalPointX;
    public double PrincipalPointY => _principalPointY;
    public double DistortionK1 => _distortionK1;
    public double DistortionK2 => _distortionK2;
    public double DistortionK3 => _distortionK3;
    public double DistortionK4 => _distortionK4;
    public double PixelAspectRatio => _pixelAspectRatio;
    public double PixelShear => _pixelShear;
    public CameraIntrinsics2(int width, int height, double focalLengthPixels, double principalX, double principalY, double distortionK1, double distortionK2, double distortionK3,
        double distortionK4, double pixelAspectRatio, double pixelShear)
    {
        _width = width;
        _height = height;
        _focalLengthPixels = focalLengthPixels;
        _principalPointX = principalX;
        _principalPointY = principalY;
        _distortionK1 = distortionK1;
        _distortionK2 = distortionK2;
        _distortionK3 = distortionK3;
        _distortionK4 = distortionK4;
        _pixelAspectRatio = pixelAspectRatio;
        _pixelShear = pixelShear;
    }
    public double DiagonalFov(double scale)
    {
        // The squares are summed in int arithmetic before the root is taken. For example, 640x480
        // gives sqrt(409600 + 230400) = 800 pixels.
        var diagonal = Math.Sqrt(Width() * Width() + Height() * Height());
        return GetFovDegrees(diagonal, scale);
    }
    public double HorizontalFov(double scale)
    {
        return GetFovDegrees(Width(), scale);
    }
    public double VerticalFov(double scale)
    {
        return GetFovDegrees(Height(), scale);
    }

    #region Internals

    /// <summary>
    /// Computes 2 * atan((size / 2) / (focal * scale)) in degrees. For example, size 640, focal 320
    /// and scale 1 give atan2(320, 320) = 45°, doubled to 90°. A larger scale lengthens the
    /// effective focal length and so narrows the angle. Atan2 keeps a zero focal length defined,
    /// giving 180°.
    /// </summary>
    private double GetFovDegrees(double size, double scale)
    {
        var focalLength = FocalLengthPixels * scale;
        var angle = Math.Atan2(size / 2.0, focalLength) * 2.0;
        return 180d * angle / Math.PI;
    }
    #endregion
}
