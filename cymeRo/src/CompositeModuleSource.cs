/*
 * Adapts a video source and an image source into a device session whose calls are mostly forwarded
 * to a JpegFrameEncoder2 built in the constructor. The constructor copies the video source's
 * dimensions, fields of view and background, plus the given quality, into one CameraSettings2
 * object that is handed to the encoder. Raw frames are pushed through the image source by
 * installing a LockedBuffer and subscribing to the resulting image, and each chunk produced is
 * passed on to the encoder. GetDeviceInfo temporarily replaces the settings' background with
 * copies and restores the original afterwards.
 */
using System;
using System.Threading;

/// <summary>
/// Wraps an image source with a JPEG encoder built from the video source's size, field of view and
/// background.
/// </summary>
internal sealed class CompositeModuleSource : IDeviceSession, ISensorDevice
{
    private readonly CameraSettings2 settings;
    private readonly IImageSource imageSource;
    private readonly JpegFrameEncoder2 encoder;

    public CompositeModuleSource(IVideoSource2 videoSource, int quality, IImageSource imageSource, IFrameEncoder frameEncoder, IDeviceInfo deviceInfo = null)
    {
        var cameraSettings = new CameraSettings2();
        cameraSettings.SetQuality(quality);
        cameraSettings.SetWidth(videoSource.GetWidth());
        cameraSettings.SetHeight(videoSource.GetHeight());
        cameraSettings.SetHorizontalFieldOfView(videoSource.GetHorizontalFieldOfView());
        cameraSettings.SetVerticalFieldOfView(videoSource.GetVerticalFieldOfView());
        cameraSettings.Background = videoSource.Background;
        this.settings = cameraSettings;
        this.imageSource = imageSource;
        // The encoder gets the same settings object that GetDeviceInfo later swaps backgrounds on,
        // plus the image source's format.
        this.encoder = new JpegFrameEncoder2(settings, imageSource.GetFormat(), frameEncoder, deviceInfo);
    }


    /*  Core Public Interface  */

    public FrameBuffer2 GetSessionState() => encoder.GetSessionState();

    public SensorType GetSensorType() => encoder.GetSensorType();

    public DeviceInfo4 GetDeviceInfo()
    {
        // The original pair is kept so the finally block puts it back even if the encoder throws;
        // the copies only exist for this one call.
        PixelBufferPair originalBackground = settings.Background;
        try
        {
            // Each half goes through CopyFrame, so a null or empty primary or secondary buffer
            // becomes null in the temporary pair.
            settings.Background = new PixelBufferPair(CopyFrame(settings.Background.primary), CopyFrame(settings.Background.secondary));
            return encoder.GetDeviceInfo();
        }
        finally
        {
            settings.Background = originalBackground;
        }
    }

    public ByteBlock GetSensorFormat() => encoder.GetSensorFormat();

    public int ReadFrameData(byte[] frame, int length, byte[] output)
    {
        // Holding the image source's lock keeps another caller from replacing its buffer between
        // SetBuffer and GetImage.
        lock (imageSource)
        {
            imageSource.SetBuffer(new LockedBuffer(frame));
            int bytesRead = 0;
            // The count from the most recent handler call is returned; if the handler has not run
            // by the time Subscribe returns, the result is 0.
            imageSource.GetImage().Subscribe(chunk => bytesRead = encoder.ReadFrameData(chunk, chunk.Length, output));
            return bytesRead;
        }
    }

    public bool IsSensorReady() => false;


    /*  Internal Trivial Procedures  */

    byte[] CopyFrame(byte[] frame)
    {
        // Null or zero-length frames return null without touching the image source.
        if (frame != null && frame.Length != 0)
        {
            imageSource.SetBuffer(new LockedBuffer(frame));
            byte[] copiedBytes = null;
            imageSource.GetImage().Subscribe(chunk =>
            {
                // If the handler runs more than once, each chunk replaces the previous copy, so
                // only the last chunk is returned.
                copiedBytes = new byte[chunk.Length];
                Buffer.BlockCopy(chunk, 0, copiedBytes, 0, chunk.Length);
            });
            return copiedBytes;
        }

        return null;
    }

    /// <summary>
    /// Wraps a byte array with a private monitor: GetBytes enters it and Reset exits it, so the two
    /// must be paired on the same thread, while Subscribe holds the lock only while the handler
    /// runs.
    /// </summary>
    private sealed class LockedBuffer : IFrameBuffer
    {
        private readonly byte[] buffer;
        private readonly object syncRoot = new object();

        public LockedBuffer(byte[] buffer)
        {
            this.buffer = buffer;
        }

        public byte[] GetBytes()
        {
            Monitor.Enter(syncRoot);
            return buffer;
        }

        public void Reset()
        {
            Monitor.Exit(syncRoot);
        }

        public void Subscribe(Action<byte[]> handler)
        {
            lock (syncRoot)
            {
                handler(buffer);
            }
        }
    }
}
