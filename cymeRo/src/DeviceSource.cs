/*
 * Describes one capture device and feeds its frames to whichever sink is attached. Identity and
 * firmware values are fixed at construction. Settings, statistics and rotation are taken from the
 * frame stream, and the parent source is used when rotation is applied. SetDataReader and
 * RequestBackground share one frame buffer. Under a lock, each fills it (decoded raw data or a
 * stored background) and then pushes the same buffer to the sink as a bitmap, a depth frame, or
 * both. SetActiveSink raises ConnectionChanged for handlers registered through
 * AddConnectionHandler.
 */
using System;
using System.Collections.Generic;
using zalleLixDepthSensorCalibration;
using cytaRia;
using cytaRia.Imaging;

internal class DeviceSource : IDeviceInfo2
{
    private readonly IFrameStream stream;
    private readonly IBufferWriter writer;
    private readonly IImageSource imageSource;
    private readonly IFrameBuffer frameBuffer;
    private readonly int vendorId;
    private readonly int productId;
    private readonly string deviceModel;
    private readonly string serialNumber;
    private readonly IEnumerable<KeyValuePair<string, string>> deviceProperties;
    private readonly string firmwareVersion;
    private readonly IVideoSource2 settings;
    private readonly IFrameStatistics deviceState;
    private readonly bool hasCalibrationSettings;
    private readonly VideoRotation rotation;
    /// <summary>
    /// Volatile because it is read before the lock in SetDataReader and RequestBackground and may
    /// be replaced from another thread.
    /// </summary>
    private volatile IFrameSink activeSink;
    /// <summary>
    /// Read inside the decode callback, so a change takes effect on the next frame written.
    /// </summary>
    private volatile bool hideBackground;
    private readonly object syncRoot = new object();

    private event EventHandler ConnectionChanged;

    public DeviceSource(int vendorId, int productId, string deviceModel, string serialNumber,
        IEnumerable<KeyValuePair<string, string>> deviceProperties, string firmwareVersion,
        IFrameStream stream, IBufferWriter writer, IImageSource imageSource, bool applyRotation)
    {
        this.vendorId = vendorId;
        this.productId = productId;
        this.deviceModel = deviceModel;
        this.serialNumber = serialNumber;
        this.deviceProperties = deviceProperties;
        this.firmwareVersion = firmwareVersion;
        // With rotation, settings come from the parent of the stream's source, while rotation and
        // size below still come from the stream's own source.
        settings = applyRotation ? stream.GetSource().GetParentSource() : stream.GetSource();
        deviceState = stream.GetStatistics();
        // Depends on settings being assigned on the line above, because GetSettings returns that
        // field.
        hasCalibrationSettings = GetSettings() is ICalibrationSource;
        this.stream = stream;
        this.writer = writer;
        // The stream source's rotation, width and height drive the wrapper, so frames are rotated
        // before being imaged.
        this.imageSource = applyRotation
            ? RotatingFrameSource.Wrap(imageSource, stream.GetSource().VideoRotation, stream.GetSource().GetWidth(), stream.GetSource().GetHeight())
            : imageSource;
        // Without rotation this stays at the enum default, which GetRotation later passes to depth
        // sinks.
        rotation = applyRotation ? stream.GetSource().VideoRotation : default(VideoRotation);
        // The name refers to the constructor parameter, so the buffer comes from the unwrapped
        // source rather than the rotating wrapper.
        frameBuffer = imageSource.GetBuffer();
    }

    public int GetVendorId()
    {
        return vendorId;
    }

    public int GetProductId()
    {
        return productId;
    }

    public string DeviceModel
    {
        get { return deviceModel; }
    }

    public string GetSerialNumber()
    {
        return serialNumber;
    }

    public IEnumerable<KeyValuePair<string, string>> DeviceProperties
    {
        get { return deviceProperties; }
    }

    public string GetFirmwareVersion()
    {
        return firmwareVersion;
    }

    public IVideoSource2 GetSettings()
    {
        return settings;
    }

    public IFrameStatistics GetDeviceState()
    {
        return deviceState;
    }

    public bool HasAgvSettings()
    {
        return hasCalibrationSettings;
    }

    public IFrameBuffer GetFrameBuffer()
    {
        return frameBuffer;
    }

    public int GetSettingsWidth()
    {
        return GetSettings().GetWidth();
    }

    public int GetSettingsHeight()
    {
        return GetSettings().GetHeight();
    }

    public BitmapFormat GetBitmapFormat()
    {
        return imageSource.GetFormat();
    }

    /// <summary>
    /// Reads from settings, which is the parent source when rotation is applied, unlike
    /// GetRotation, which returns the stored value.
    /// </summary>
    public VideoRotation VideoRotation
    {
        get { return GetSettings().VideoRotation; }
    }

    public VideoRotation GetRotation()
    {
        return rotation;
    }

    public IFrameSink GetActiveSink()
    {
        return activeSink;
    }

    public void SetActiveSink(IFrameSink sink)
    {
        // Compares references, so assigning the same sink twice raises the event once, and
        // clearing to null raises it when a sink was set.
        if (sink != activeSink)
        {
            activeSink = sink;
            DelegateHelper.RaiseEvent(this, ConnectionChanged);
        }
    }

    IFrameSink IDeviceInfo2.GetFrameSink()
    {
        return GetActiveSink();
    }

    void IDeviceInfo2.SetFrameSink(IFrameSink sink)
    {
        SetActiveSink(sink);
    }

    public void AddConnectionHandler(EventHandler handler)
    {
        ConnectionChanged += handler;
    }

    public void RemoveConnectionHandler(EventHandler handler)
    {
        ConnectionChanged -= handler;
    }

    public bool HideBackground
    {
        get { return hideBackground; }
        set { hideBackground = value; }
    }

    /// <summary>
    /// Decodes the reader's slice for this vendor and product into the frame buffer and pushes it
    /// to the active sink; it does nothing if there is no sink or the sink is neither bitmap nor
    /// depth.
    /// </summary>
    public void SetDataReader(ITimedDataReader reader)
    {
        if (GetActiveSink() == null)
        {
            return;
        }

        lock (syncRoot)
        {
            // Re-read under the lock because the sink can change between the unlocked check and
            // here.
            IFrameSink sink = GetActiveSink();
            IBitmapSink bitmapSink = sink as IBitmapSink;
            IDepthFrameSink depthSink = sink as IDepthFrameSink;
            if (bitmapSink == null && depthSink == null)
            {
                return;
            }

            int length;
            int startIndex;
            // The out values come back as length first, then startIndex, and the decode call below
            // uses them in the reverse order.
            reader.GetRange(GetVendorId(), GetProductId(), out length, out startIndex);
            frameBuffer.Subscribe(data =>
            {
                stream.Decode(reader.GetRawData(), startIndex, length, data);
                // The decoded buffer is written with the background flag as it stands at that
                // moment.
                writer.WriteBuffer(data, hideBackground);
            });
            // Both pushes are attempted, so a sink implementing both interfaces receives the
            // bitmap and the depth frame from the same buffer.
            PushToSink(bitmapSink);
            PushToSink(depthSink);
        }
    }

    public void RequestBackground(bool primary)
    {
        if (GetActiveSink() == null)
        {
            return;
        }

        lock (syncRoot)
        {
            IFrameSink sink = GetActiveSink();
            IBitmapSink bitmapSink = sink as IBitmapSink;
            IDepthFrameSink depthSink = sink as IDepthFrameSink;
            if (bitmapSink == null && depthSink == null)
            {
                return;
            }

            // Chooses the primary or secondary stored background from the current settings.
            byte[] background = primary ? GetSettings().Background.primary : GetSettings().Background.secondary;
            // When the chosen background is null the buffer keeps its previous content, but it is
            // still pushed to the sink.
            if (background != null)
            {
                // Copies background.Length bytes from offset zero, so the frame buffer must be at
                // least that long or BlockCopy throws.
                frameBuffer.Subscribe(data => Buffer.BlockCopy(background, 0, data, 0, background.Length));
            }
            PushToSink(bitmapSink);
            PushToSink(depthSink);
        }
    }

    private void PushToSink(IBitmapSink sink)
    {
        if (sink == null)
        {
            return;
        }

        // Rebinds the shared buffer before each image, so the submitted image reflects the latest
        // fill.
        imageSource.SetBuffer(frameBuffer);
        sink.Submit(imageSource.GetImage());
    }

    private void PushToSink(IDepthFrameSink sink)
    {
        if (sink == null)
        {
            return;
        }

        // Each push wraps settings and buffer in a new channel and passes the stored rotation,
        // which is the default when rotation was not applied.
        sink.PushFrame(new ForwardingFrameChannel(GetSettings(), frameBuffer), GetRotation());
    }

    public override string ToString()
    {
        // Formats vendor id, product id and firmware version using a format string from the
        // resource loader.
        return string.Format(EncryptedResourceLoader.GetString(382290394), GetVendorId(), GetProductId(), GetFirmwareVersion());
    }
}
