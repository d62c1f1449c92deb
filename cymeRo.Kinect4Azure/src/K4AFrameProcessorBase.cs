/*
 * Shared base for frame processors that turn Azure Kinect captures into FrameReadyArgs for depth
 * and color. Buffers are sized once from the video mode and reused for every frame, so each
 * returned FrameReadyArgs points at the same array that the next call overwrites. Each handler
 * returns null when the image is missing or its format or size does not match the mode.
 */
using cymeRo.Base.VideoSource;
using K4AdotNet.Sensor;
using Capture = K4AdotNet.Sensor.Capture;
using Microseconds64 = K4AdotNet.Microseconds64;
using Nanoseconds64 = K4AdotNet.Nanoseconds64;

namespace cymeRo.Kinect4Azure;

internal abstract class K4AFrameProcessorBase
{
    protected readonly VideoMode mode;
    protected readonly byte[] depthBuffer;
    protected readonly byte[] colorBuffer;

    protected K4AFrameProcessorBase(VideoMode mode)
    {
        this.mode = mode;
        // Depth16 uses two bytes per pixel, so the depth buffer must match the image size exactly.
        depthBuffer = new byte[2 * mode.PrimaryChannelDescriptor.Resolution.TotalPixels];
        // Three bytes per pixel is the size limit for compressed MJPG frames; with no secondary
        // channel there is no color buffer and color handling is skipped.
        colorBuffer = mode.SecondaryChannelDescriptor is null ? null : new byte[3 * mode.SecondaryChannelDescriptor.Resolution.TotalPixels];
    }

    protected FrameReadyArgs HandleCaptureDepthImage(Capture capture)
    {
        if (depthBuffer != null)
        {
            using var viaDepthImage = capture.DepthImage;
            if (viaDepthImage != null && viaDepthImage.Format == ImageFormat.Depth16 &&
                viaDepthImage.SizeBytes == depthBuffer.Length &&
                viaDepthImage.WidthPixels == mode.PrimaryChannelDescriptor.Resolution.Width &&
                viaDepthImage.HeightPixels == mode.PrimaryChannelDescriptor.Resolution.Height)
            {
                viaDepthImage.CopyTo(depthBuffer);
                return new FrameReadyArgs(depthBuffer,
                    new(viaDepthImage.WidthPixels, viaDepthImage.HeightPixels),
                    viaDepthImage.Format.ToVideoFormat(),
                    ToTimeMilliseconds(viaDepthImage.DeviceTimestamp, viaDepthImage.SystemTimestamp));
            }
        }
        return null;
    }

    protected FrameReadyArgs HandleCaptureColorImage(Capture capture)
    {
        if (mode.SecondaryChannelDescriptor != null && colorBuffer != null)
        {
            using var viaColorImage = capture.ColorImage;
            // The MJPG size varies per frame, so only an upper bound is checked, while width and
            // height must equal the mode's.
            if (viaColorImage != null && viaColorImage.Format == ImageFormat.ColorMjpg &&
                viaColorImage.SizeBytes <= colorBuffer.Length &&
                viaColorImage.WidthPixels == mode.SecondaryChannelDescriptor.Resolution.Width &&
                viaColorImage.HeightPixels == mode.SecondaryChannelDescriptor.Resolution.Height)
            {
                System.Runtime.InteropServices.Marshal.Copy(viaColorImage.Buffer, colorBuffer, 0, viaColorImage.SizeBytes);
                // The byte count is passed along because only the leading SizeBytes of the reused
                // buffer belong to this frame.
                return new FrameReadyArgs(colorBuffer, viaColorImage.SizeBytes,
                    new(viaColorImage.WidthPixels, viaColorImage.HeightPixels),
                    viaColorImage.Format.ToVideoFormat(),
                    ToTimeMilliseconds(viaColorImage.DeviceTimestamp, viaColorImage.SystemTimestamp));
            }
        }
        return null;
    }

    /// <summary>
    /// The device timestamp is preferred; a zero one falls back to the host system timestamp, and
    /// both are truncated to whole milliseconds, so 33,366 µs becomes 33.
    /// </summary>
    public static long ToTimeMilliseconds(Microseconds64 deviceTimestamp, Nanoseconds64 systemTimestamp)
        => deviceTimestamp == Microseconds64.Zero ? (long)systemTimestamp.TotalMilliseconds : (long)deviceTimestamp.TotalMilliseconds;
}
