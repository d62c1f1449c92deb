using System;

/// <summary>
/// Removes the lens distortion found by the calibration from Bgr24 images of the calibrated size, on the CPU
/// (LensCorrectionFilter does it on the GPU). The undistorted image is what an ideal camera sees: the calibrated
/// focal length times Scale, square pixels, no shear, the principal point at the image centre. Each of its pixels
/// takes the colour of the point where the calibrated camera (the model CalibrationService fits: image coordinates
/// centred, Y up) images the same ray; rays imaged outside the source take the border colour.
/// </summary>
internal sealed class CameraUndistorter
{
    /// <summary>
    /// The colour the undistorter paints with: pixels no source pixel reaches, and the plotted grid.
    /// </summary>
    public struct RenderOptions
    {
        public byte BorderRed;
        public byte BorderGreen;
        public byte BorderBlue;
    }

    private RenderOptions options;

    public CameraUndistorter(CameraIntrinsics2 calibrationResult)
    {
        CalibrationResult = calibrationResult;
        Scale = 1;
    }

    public CameraIntrinsics2 CalibrationResult { get; }

    /// <summary>
    /// Multiplies the focal length of the undistorted image: above 1 it shows less of the source, below 1 more.
    /// </summary>
    public double Scale { get; set; }

    public void SetRenderOptions(RenderOptions options)
    {
        this.options = options;
    }

    public void FillUndistortedBackground(RenderOptions fill)
    {
        SetRenderOptions(fill);
    }

    /// <summary>
    /// Where the undistorted image's point (x, y) lies in the source image, both in pixels.
    /// </summary>
    public void Distort(double x, double y, out double sourceX, out double sourceY)
    {
        var c = CalibrationResult;
        var f = c.FocalLengthPixels * Scale;
        var nx = (x - 0.5 * c.Width()) / f;
        var ny = (0.5 * c.Height() - y) / f;
        var r2 = nx * nx + ny * ny;
        var d = 1 + r2 * (c.DistortionK1 + r2 * (c.DistortionK2 + r2 * (c.DistortionK3 + r2 * c.DistortionK4)));
        sourceX = 0.5 * c.Width() + c.FocalLengthPixels * (nx + c.PixelShear * ny) * d + c.PrincipalPointX;
        sourceY = 0.5 * c.Height() - (c.FocalLengthPixels * c.PixelAspectRatio * ny * d + c.PrincipalPointY);
    }

    /// <summary>
    /// Renders the undistorted image of the Bgr24 source into the Bgr24 destination, sampling bilinearly.
    /// </summary>
    public unsafe void RenderUndistorted(IntPtr source, int sourceStride, IntPtr destination, int destinationStride)
    {
        int w = CalibrationResult.Width(), h = CalibrationResult.Height();
        var border = new[] { options.BorderBlue, options.BorderGreen, options.BorderRed };
        for (int y = 0; y < h; y++)
        {
            var target = (byte*)destination + y * destinationStride;
            for (int x = 0; x < w; x++, target += 3)
            {
                Distort(x, y, out var sx, out var sy);
                if (!(sx >= 0 && sy >= 0 && sx <= w - 1 && sy <= h - 1))
                {
                    target[0] = border[0];
                    target[1] = border[1];
                    target[2] = border[2];
                    continue;
                }
                int x0 = Math.Min((int)sx, w - 2), y0 = Math.Min((int)sy, h - 2);
                double fx = sx - x0, fy = sy - y0;
                var p = (byte*)source + y0 * sourceStride + 3 * x0;
                for (int k = 0; k < 3; k++)
                    target[k] = (byte)(0.5 + (1 - fy) * ((1 - fx) * p[k] + fx * p[k + 3]) + fy * ((1 - fx) * p[sourceStride + k] + fx * p[sourceStride + k + 3]));
            }
        }
    }

    /// <summary>
    /// Draws over the Bgr24 source image, lineWidth pixels wide, where the edges and the lines of a ten by ten grid
    /// of the undistorted image lie in it.
    /// </summary>
    public unsafe void PlotDistortedGrid(IntPtr image, int stride, RenderOptions fill, double lineWidth)
    {
        int w = CalibrationResult.Width(), h = CalibrationResult.Height();
        var radius = lineWidth / 2;
        void Plot(double x, double y)
        {
            Distort(x, y, out var sx, out var sy);
            for (var py = (int)Math.Ceiling(sy - radius); py <= sy + radius; py++)
                for (var px = (int)Math.Ceiling(sx - radius); px <= sx + radius; px++)
                    if (px >= 0 && py >= 0 && px < w && py < h)
                    {
                        var p = (byte*)image + py * stride + 3 * px;
                        p[0] = fill.BorderBlue;
                        p[1] = fill.BorderGreen;
                        p[2] = fill.BorderRed;
                    }
        }
        for (int i = 0; i <= 10; i++)
        {
            for (double t = 0; t <= h - 1; t += 0.5)
                Plot(i * (w - 1) / 10.0, t);
            for (double t = 0; t <= w - 1; t += 0.5)
                Plot(t, i * (h - 1) / 10.0);
        }
    }
}
