/*
 * Presents a raw frame source as a camera device, fixing size, identity and settings at
 * construction and pushing frame data to whatever object is set as the current frame. When
 * rotation is requested, the settings are replaced by their unrotated form and the bitmap source
 * is wrapped to follow the source's rotation. SetReader decodes the bytes a reader locates into
 * the shared buffer frame and submits them to the sink, while ApplyPowerMode fills the same buffer
 * from one of the settings' byte arrays. Both then hand the buffer to the current frame as a
 * bitmap consumer, a rotated listener, or both, under one lock because they share the buffer.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using cytaRia;
using cytaRia.Imaging;
using zalleLixDepthSensorCalibration;

internal sealed class CameraStream : ICameraDevice
{
    private readonly IRawFrame frameSource;
    private readonly IBufferSink sink;
    private readonly IBitmapSource bitmapSource;
    private readonly IBufferFrame bufferFrame;
    private readonly int width;
    private readonly int height;
    private readonly string name;
    private readonly string description;
    private readonly IEnumerable<KeyValuePair<string, string>> attributes;
    private readonly string serialNumber;
    private readonly IFrameMetadata settings;
    private readonly IStatisticsSource sensor;
    private readonly bool isLiveSource;
    private readonly VideoRotation rotation;
    /// <summary>
    /// Volatile so that a frame set on one thread is seen by readers on another without taking the
    /// lock.
    /// </summary>
    private volatile FrameData currentFrame;
    private EventHandler stateChanged;
    private volatile bool running;
    private readonly object syncRoot = new object();

    public CameraStream(int width, int height,
        string name, string description,
        IEnumerable<KeyValuePair<string, string>> attributes, string serialNumber, IRawFrame frameSource,
        IBufferSink sink, IBitmapSource bitmapSource, bool rotate)
    {
        this.width = width;
        this.height = height;
        this.name = name;
        this.description = description;
        this.attributes = attributes;
        this.serialNumber = serialNumber;
        this.settings = rotate ? frameSource.GetMetadata().GetOriginal() : frameSource.GetMetadata();
        this.sensor = frameSource.GetStatistics();
        // True when the chosen settings, which may be the unrotated copy, implement
        // IDepthCalibration.
        this.isLiveSource = GetSettings() is IDepthCalibration;
        this.frameSource = frameSource;
        this.sink = sink;
        this.bitmapSource = rotate
            ? RotatingFrameSource.Wrap(bitmapSource, frameSource.GetMetadata().GetRotation(),
                frameSource.GetMetadata().GetWidth(), frameSource.GetMetadata().GetHeight())
            : bitmapSource;
        // Without rotation, the rotated-listener path reports VR0.
        this.rotation = rotate ? frameSource.GetMetadata().GetRotation() : VideoRotation.VR0;
        // Taken from the bitmapSource argument as passed, not from the rotating wrapper stored
        // above.
        this.bufferFrame = bitmapSource.GetBufferFrame();
    }

    public int GetWidth() => width;
    public int GetHeight() => height;
    public string GetName() => name;
    public string GetDescription() => description;
    public IEnumerable<KeyValuePair<string, string>> GetAttributes() => attributes;
    public string GetSerialNumber() => serialNumber;
    public IFrameMetadata GetSettings() => settings;
    public IStatisticsSource GetSensor() => sensor;
    public bool IsLiveSource() => isLiveSource;
    public int SourceWidth() => GetSettings().GetWidth();
    public int SourceHeight() => GetSettings().GetHeight();
    public BitmapFormat GetBitmapFormat() => bitmapSource.GetBitmapFormat();
    public VideoRotation SourceRotation() => GetSettings().GetRotation();
    public VideoRotation Rotation() => rotation;
    public FrameData CurrentFrame() => currentFrame;

    public void SetCurrentFrame(FrameData value)
    {
        // The event fires only on a change and after the field is updated, so handlers that read
        // CurrentFrame see the new value.
        if (value != currentFrame)
        {
            currentFrame = value;
            DelegateHelper.RaiseEvent(this, stateChanged);
        }
    }

    FrameData ICameraDevice.GetListener() => CurrentFrame();

    void ICameraDevice.SetListener(FrameData value)
    {
        SetCurrentFrame(value);
    }

    public void AddStateChangedHandler(EventHandler handler)
    {
        EventHandler original;
        EventHandler combined;
        do
        {
            // Lock-free update: if another thread replaced the delegate between this read and the
            // exchange, the exchange fails and the loop retries with the newer list.
            original = stateChanged;
            combined = (EventHandler) Delegate.Combine(original, handler);
        }
        while (original != Interlocked.CompareExchange(ref stateChanged, combined, original));
    }

    public void RemoveStateChangedHandler(EventHandler handler)
    {
        EventHandler original;
        EventHandler combined;
        do
        {
            original = stateChanged;
            // Removing a handler that is not present leaves the list unchanged.
            combined = (EventHandler) Delegate.Remove(original, handler);
        }
        while (original != Interlocked.CompareExchange(ref stateChanged, combined, original));
    }

    public bool IsRunning() => running;

    public void SetRunning(bool value)
    {
        running = value;
    }

    public void SetReader(IFrameReader reader)
    {
        // Cheap exit without taking the lock; the frame is read again inside the lock because it
        // may have changed in the meantime.
        if (CurrentFrame() == null)
        {
            return;
        }
        lock (syncRoot)
        {
            var frame = CurrentFrame();
            var consumer = frame as IFrameConsumer;
            var rotatedListener = frame as IRotatedFrameListener;
            // A frame may implement both interfaces, in which case both deliveries below run.
            if (consumer == null && rotatedListener == null)
            {
                return;
            }
            // The reader reports the offset and length of this stream's data within its bytes for
            // the given width and height.
            reader.Locate(GetWidth(), GetHeight(), out int length, out int offset);
            bufferFrame.Fill(
                (byte[] m) =>
                {
                    frameSource.Decode(reader.GetBytes(), offset, length, m);
                    // The decoded buffer is submitted together with the value of the running flag
                    // at the time of the fill.
                    sink.Submit(m, running);
                });
            // Delivery follows the fill so that receivers see the freshly decoded data.
            Deliver(consumer);
            Deliver(rotatedListener);
        }
    }

    public void ApplyPowerMode(bool highResolution)
    {
        if (CurrentFrame() == null)
        {
            return;
        }
        lock (syncRoot)
        {
            var frame = CurrentFrame();
            var consumer = frame as IFrameConsumer;
            var rotatedListener = frame as IRotatedFrameListener;
            if (consumer == null && rotatedListener == null)
            {
                return;
            }
            // High resolution picks the first array of the pair; otherwise the second is used.
            var mapping = highResolution ?
                        GetSettings().GetDataPair().First :
                        GetSettings().GetDataPair().Second;
            // With no array for the chosen mode, the buffer keeps its previous contents but is
            // still delivered.
            if (mapping != null)
            {
                bufferFrame.Fill(
                    (byte[] m) =>
                {
                    // Copies the whole array to the start of the buffer; Buffer.BlockCopy throws
                    // if the buffer is shorter than the array.
                    System.Buffer.BlockCopy(mapping, 0, m, 0, mapping.Length);
                }
                );
            }

            Deliver(consumer);
            Deliver(rotatedListener);
        }
    }

    private void Deliver(IFrameConsumer consumer)
    {
        if (consumer == null)
        {
            return;
        }
        // The buffer is attached before the bitmap frame is requested, so the frame reflects the
        // current data.
        bitmapSource.SetBuffer(bufferFrame);
        consumer.ConsumeFrame(bitmapSource.GetBitmapFrame());
    }

    private void Deliver(IRotatedFrameListener listener)
    {
        if (listener == null)
        {
            return;
        }
        // Passes the settings and buffer together with the rotation fixed at construction.
        listener.ConsumeRotatedFrame(new BufferedTransport(GetSettings(), bufferFrame), Rotation());
    }

    /// <summary>
    /// Formats width, height and serial number with a format string obtained from the lookup.
    /// </summary>
    public override string ToString() =>
        string.Format(StringLookup.Get(-1322484123), GetWidth(), GetHeight(), GetSerialNumber());
}
