using System;
using zalleLixDepthSensorCalibration;
using zalleLixMath;

/// <summary>
/// Turns images of the sensor's size (SrcWidth x SrcHeight) clockwise by the video rotation; a quarter turn swaps
/// width and height of the result (DstWidth x DstHeight).
/// </summary>
internal sealed class Rotator
{
    private readonly VideoRotation rotation;

    public Rotator(VideoRotation rotation, int srcWidth, int srcHeight)
    {
        this.rotation = rotation;
        SrcWidth = srcWidth;
        SrcHeight = srcHeight;
        (DstWidth, DstHeight) = rotation.SwapHorizontalAndVerticalIfNeeded(srcWidth, srcHeight);
    }

    public int SrcWidth { get; }
    public int SrcHeight { get; }
    public int DstWidth { get; }
    public int DstHeight { get; }

    /// <summary>
    /// Index in the turned image of the source pixel (x, y).
    /// </summary>
    private int GetTargetIndex(int x, int y)
    {
        switch (rotation)
        {
            case VideoRotation.Angle90:
                return x * DstWidth + (SrcHeight - 1 - y);
            case VideoRotation.Angle180:
                return (SrcHeight - 1 - y) * DstWidth + (SrcWidth - 1 - x);
            case VideoRotation.Angle270:
                return (SrcWidth - 1 - x) * DstWidth + y;
            default:
                return y * DstWidth + x;
        }
    }

    public T[] Rotate<T>(T[] source)
    {
        var result = new T[source.Length];
        for (int y = 0; y < SrcHeight; y++)
            for (int x = 0; x < SrcWidth; x++)
                result[GetTargetIndex(x, y)] = source[y * SrcWidth + x];
        return result;
    }

    /// <summary>
    /// Turns the table's positions and, with them, the camera-space direction each one holds.
    /// </summary>
    public IDepthToCameraSpaceTable Rotate(IDepthToCameraSpaceTable table)
    {
        var points = Rotate(table.AsArray);
        for (int i = 0; i < points.Length; i++)
        {
            var p = points[i];
            switch (rotation)
            {
                case VideoRotation.Angle90:
                    points[i] = new Vector2d(-p.Y, p.X);
                    break;
                case VideoRotation.Angle180:
                    points[i] = new Vector2d(-p.X, -p.Y);
                    break;
                case VideoRotation.Angle270:
                    points[i] = new Vector2d(p.Y, -p.X);
                    break;
            }
        }
        return new DepthToCameraSpaceTable(DstWidth, DstHeight, points);
    }

    /// <summary>
    /// Turns the image of bytesPerPixel-byte pixels at source[sourceOffset] into destination[destinationOffset].
    /// </summary>
    public void RotateTo(byte[] source, int sourceOffset, int bytesPerPixel, byte[] destination, int destinationOffset)
    {
        for (int y = 0; y < SrcHeight; y++)
            for (int x = 0; x < SrcWidth; x++)
                Buffer.BlockCopy(source, sourceOffset + (y * SrcWidth + x) * bytesPerPixel,
                                 destination, destinationOffset + GetTargetIndex(x, y) * bytesPerPixel, bytesPerPixel);
    }
}
