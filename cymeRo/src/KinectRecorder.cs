/*
 * Converts a recorded Kinect for Azure file into a frame stream file, one frame per call. The
 * constructor opens the reader, creates the output and writes the header with a depth section and,
 * if the recording has a secondary channel, a color section. Each ConvertNextFrame call encodes
 * the depth frame, passes through or processes the color frame, and refreshes an RGB preview that
 * SeekToFrame copies out. When the reader runs out, an index is written and the output is marked
 * complete. Dispose deletes the output unless that completion was reached and the writer closed
 * cleanly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using cytaRia;
using cytaRia.Imaging;
using cymeRo.Base.VideoSource;
using cymeRo.Kinect4Azure;

public sealed class KinectRecorder : IRecordingBuffer, IDisposable
{
    /// <summary>
    /// Color frames in this format are copied into the output unchanged instead of going through
    /// the color session.
    /// </summary>
    private const VideoFormat PassThroughColorFormat = (VideoFormat)4;

    private readonly string outputPath;
    private readonly int quality;
    private readonly K4AVideoReader reader;
    private readonly FrameStreamWriter writer;
    private readonly ColormapSource colormap;
    private readonly byte[] rgbBuffer;
    private readonly RecordingStreams streams;
    private readonly byte[] depthBuffer;
    private readonly ProcessingSession colorSession;
    private readonly byte[] colorBuffer;
    private bool completed;
    private readonly int width;
    private readonly int height;
    private readonly double framesPerSecond;
    private readonly long totalFrameCount;
    private long bufferedFrames;

    public KinectRecorder(string inputPath, string outputPath, int quality)
    {
        this.outputPath = outputPath;
        this.quality = quality;
        reader = new K4AVideoReader(inputPath);
        VideoMode mode = reader.VideoMode;
        width = mode.PrimaryChannelDescriptor.Resolution.Width;
        height = mode.PrimaryChannelDescriptor.Resolution.Height;
        framesPerSecond = reader.VideoMode.FramesPerSecond;
        // Frame count estimated from duration, truncated, plus one. For example, 10000 ms at 30
        // fps gives 1 + 300 = 301.
        totalFrameCount = 1L + (long)(reader.LengthMilliseconds * mode.FramesPerSecond / 1000d);
        // Dispose cannot run when the constructor throws, so the reader is released here before
        // rethrowing.
        try
        {
            writer = new FrameStreamWriter(new FileStream(outputPath, FileMode.Create, FileAccess.Write));
            // Must follow writer creation, because it writes the file header.
            CreateStreams(out streams, out colorSession);
            depthBuffer = new byte[streams.GetBufferSize()];
            // Sized from the color session's GetDeviceId value, and empty when there is no
            // secondary channel.
            colorBuffer = new byte[colorSession?.GetDeviceId() ?? 0];
            colormap = new ColormapSource(streams.GetDepthConfig());
            // Preview holds 3 bytes per pixel of the primary resolution. For example, 640 by 576
            // gives 1,105,920 bytes.
            rgbBuffer = new byte[GetFrameWidth() * GetFrameHeight() * 3];
        }
        catch
        {
            reader.Dispose();
            throw;
        }
    }

    public static readonly FileType RecordingFileType = new FileType(EncryptedResourceLoader.GetString(382301627), EncryptedResourceLoader.GetString(382301662));

    public void Dispose()
    {
        try
        {
            writer.Dispose();
        }
        catch
        {
            // A writer failure counts as incomplete, so the partial file is deleted below.
            completed = false;
        }

        // Also true when conversion stopped before the last frame, so unfinished output is
        // removed.
        if (!completed && !string.IsNullOrEmpty(outputPath))
        {
            try
            {
                if (File.Exists(outputPath))
                {
                    File.Delete(outputPath);
                }
            }
            catch
            {
            }
        }
        reader.Dispose();
    }

    public int GetFrameWidth()
    {
        return width;
    }

    public int GetFrameHeight()
    {
        return height;
    }

    public double GetFrameRate()
    {
        return framesPerSecond;
    }

    public long TotalFrameCount
    {
        get { return totalFrameCount; }
    }

    public long GetBufferedFrames()
    {
        return bufferedFrames;
    }

    private void SetBufferedFrames(long value)
    {
        bufferedFrames = value;
    }

    public void SeekToFrame(IntPtr destination, int stride)
    {
        // Copies the current preview row by row. Rows are packed at width times 3 in the source
        // and advance by stride in the destination, so stride must be at least that value. For
        // example, width 640 gives 1920-byte rows.
        int rowLength = GetFrameWidth() * 3;
        int offset = 0;
        IntPtr row = destination;
        for (int y = 0; y < GetFrameHeight(); y++)
        {
            Marshal.Copy(rgbBuffer, offset, row, rowLength);
            offset += rowLength;
            row += stride;
        }
    }

    /// <summary>
    /// Returns true while frames remain and advances one frame per call. At
    /// the end it writes the index and returns false.
    /// </summary>
    public bool ConvertNextFrame()
    {
        if (!reader.Next())
        {
            // The counter jumps to the estimate, which can differ from the number of frames
            // actually read.
            SetBufferedFrames(TotalFrameCount);
            Finish();
            return false;
        }

        // Frames with no primary data are skipped but still counted below.
        if (reader.CurrentPrimaryFrame != null && reader.CurrentPrimaryFrame.DataLength > 0)
        {
            WriteFrame();
            UpdatePreview();
        }
        SetBufferedFrames(GetBufferedFrames() + 1L);
        return true;
    }

    private void CreateStreams(out RecordingStreams depthStreams, out ProcessingSession session)
    {
        // The depth calibration is built from the primary channel's size, fields of view and
        // mapping tables taken from the reader.
        ChannelDescriptor primary = reader.VideoMode.PrimaryChannelDescriptor;
        DepthCalibrationState depthState = new DepthCalibrationState();
        depthState.Background = CreateDepthBackground(primary.Resolution.Width, primary.Resolution.Height);
        depthState.SetWidth(primary.Resolution.Width);
        depthState.SetHeight(primary.Resolution.Height);
        depthState.SetHorizontalFieldOfView(reader.GetHorizontalFieldOfViewInDegrees(primary));
        depthState.SetVerticalFieldOfView(reader.GetVerticalFieldOfViewInDegrees(primary));
        depthState.SetCameraSpaceTable(reader.DepthToCameraSpaceTable);
        depthState.SetApproximation(reader.DepthToColorApproximation);
        depthStreams = new RecordingStreams(depthState, reader.ModelName, reader.UniqueDeviceName);

        ChannelDescriptor secondary = reader.VideoMode.SecondaryChannelDescriptor;
        if (secondary != null)
        {
            CameraSettings2 colorSettings = new CameraSettings2();
            colorSettings.Background = CreateColorBackground(secondary.Resolution.Width, secondary.Resolution.Height);
            // Recorder quality applies only to the color channel.
            colorSettings.SetQuality(new int?(quality));
            colorSettings.SetWidth(secondary.Resolution.Width);
            colorSettings.SetHeight(secondary.Resolution.Height);
            colorSettings.SetHorizontalFieldOfView(reader.GetHorizontalFieldOfViewInDegrees(secondary));
            colorSettings.SetVerticalFieldOfView(reader.GetVerticalFieldOfViewInDegrees(secondary));
            session = new ProcessingSession(colorSettings, true);
        }
        else
        {
            session = null;
        }

        CaptureMetadata metadata = CreateMetadata(depthStreams, session, reader.VideoMode.FramesPerSecond);
        // The header is written here, so it precedes every frame.
        writer.WriteHeader(metadata);
    }

    private static PixelBufferPair CreateDepthBackground(int width, int height)
    {
        // Zero-filled background at 2 bytes per pixel, with the same array used as both primary
        // and secondary.
        byte[] data = new byte[width * height * 2];
        return new PixelBufferPair(data, data);
    }

    private static PixelBufferPair CreateColorBackground(int width, int height)
    {
        // Same as the depth background but at 3 bytes per pixel.
        byte[] data = new byte[width * height * 3];
        return new PixelBufferPair(data, data);
    }

    private static CaptureMetadata CreateMetadata(RecordingStreams depthStreams, ProcessingSession session, double fps)
    {
        CaptureMetadata metadata = new CaptureMetadata { FramesPerSecond = fps };
        metadata.SetSettings(CaptureOptions.Kinect4Azure);
        ConfigBlock depthBlock = new ConfigBlock();
        depthBlock.SetKind(SensorType.Depth);
        depthBlock.Entries.Add(depthStreams.GetDepthStreamInfo());
        // The depth block is always present, and the color block is added only when a session
        // exists, matching the channels written per frame.
        metadata.Segments.Add(depthBlock);
        if (session != null)
        {
            ConfigBlock colorBlock = new ConfigBlock();
            colorBlock.SetKind(SensorType.Color);
            colorBlock.Entries.Add(session.GetFrameBuffer());
            metadata.Segments.Add(colorBlock);
        }
        return metadata;
    }

    private void Finish()
    {
        ItemSet index = CreateIndex();
        writer.WriteIndex(index);
        // Set only after the index is written, so Dispose keeps the file only when this point is
        // reached.
        completed = true;
    }

    private ItemSet CreateIndex()
    {
        // The index lists the depth manifest first, then the color processing result when there is
        // color.
        ItemSet index = new ItemSet { Items = { new BinaryContainer { Items = { streams.GetManifestData() } } } };
        if (colorSession != null)
        {
            index.Items.Add(new BinaryContainer { Items = { colorSession.GetProcessingResult() } });
        }
        return index;
    }

    private void WriteFrame()
    {
        writer.BeginFrame();
        FrameReadyArgs depthFrame = reader.CurrentPrimaryFrame;
        // Returns the encoded byte count, which limits the bytes written next.
        int depthLength = streams.EncodeFrame(depthFrame.DataOrNull, depthBuffer);
        // Channel 0 is depth and channel 1 is color, in the order declared in the header.
        writer.BeginFrameData(0);
        writer.WriteFrameBytes(0, depthBuffer, 0, depthLength);
        writer.RecordFrameDuration(0, TimeSpan.FromMilliseconds(depthFrame.TimeMilliseconds));
        writer.EndFrameData();
        if (colorSession != null)
        {
            FrameReadyArgs colorFrame = reader.CurrentSecondaryFrame;
            int colorLength;
            if (colorFrame?.DataOrNull != null && colorFrame.Format == PassThroughColorFormat)
            {
                // The color buffer must hold DataLength bytes or BlockCopy throws.
                Buffer.BlockCopy(colorFrame.DataOrNull, 0, colorBuffer, 0, colorFrame.DataLength);
                colorLength = colorFrame.DataLength;
            }
            else
            {
                // A missing color frame is replaced by the device's primary background so every
                // frame has a color entry.
                colorLength = colorSession.Process(colorFrame?.DataOrNull ?? colorSession.GetDevice().Background.primary, colorBuffer);
            }
            writer.BeginFrameData(1);
            writer.WriteFrameBytes(0, colorBuffer, 0, colorLength);
            // Without a color frame, the depth timestamp is reused.
            writer.RecordFrameDuration(0, TimeSpan.FromMilliseconds(colorFrame?.TimeMilliseconds ?? depthFrame.TimeMilliseconds));
            writer.EndFrameData();
        }
        writer.EndFrame();
    }

    private void UpdatePreview()
    {
        if (reader.CurrentPrimaryFrame != null && reader.CurrentPrimaryFrame.DataLength > 0)
        {
            colormap.SetBuffer(new FrameDataHolder(reader.CurrentPrimaryFrame.DataOrNull));
            IBitmapInfoProvider image = colormap.GetImage();
            byte[] pixels = image.GetBytes();
            try
            {
                // Converts width times height pixels from the colormap's pixel size into the
                // 3-byte preview.
                ImageConverters.BgrToBgr(pixels, colormap.GetFormat().BytesPerPixel(), GetFrameWidth() * GetFrameHeight(), rgbBuffer, 3);
            }
            finally
            {
                // Runs even if conversion throws, so the image is always reset.
                image.Reset();
            }
        }
    }

    private sealed class RecordedDeviceInfo : IDeviceInfo
    {
        private readonly string deviceModel;
        private readonly string deviceName;
        private readonly IEnumerable<KeyValuePair<string, string>> deviceProperties = Enumerable.Empty<KeyValuePair<string, string>>();

        public RecordedDeviceInfo(string deviceModel, string deviceName)
        {
            this.deviceModel = deviceModel;
            this.deviceName = deviceName;
        }

        public string DeviceModel
        {
            get { return deviceModel; }
        }

        public string GetDeviceName()
        {
            return deviceName;
        }

        public IEnumerable<KeyValuePair<string, string>> DeviceProperties
        {
            get { return deviceProperties; }
        }
    }

    /// <summary>
    /// Exposes a byte array as a frame buffer. Subscribe calls the action at once, with no lock,
    /// and Reset does nothing.
    /// </summary>
    private sealed class FrameDataHolder : IFrameBuffer
    {
        private readonly byte[] data;

        public FrameDataHolder(byte[] data)
        {
            this.data = data;
        }

        public void Subscribe(Action<byte[]> action)
        {
            action(data);
        }

        public byte[] GetBytes()
        {
            return data;
        }

        public void Reset()
        {
        }
    }

    private sealed class RecordingStreams
    {
        private readonly BackgroundFrameEncoder encoder;
        private readonly DepthCalibrationState depthState;

        public RecordingStreams(DepthCalibrationState depthState, string deviceModel, string deviceName)
        {
            this.depthState = depthState;
            RecordedDeviceInfo deviceInfo = new RecordedDeviceInfo(deviceModel, deviceName);
            encoder = new BackgroundFrameEncoder(false, depthState, deviceInfo);
        }

        public DepthCalibrationState GetDepthConfig()
        {
            return depthState;
        }

        public int GetBufferSize()
        {
            return GetDepthConfig().GetFrameCount();
        }

        public DeviceInfo4 GetDepthStreamInfo()
        {
            return encoder.GetDeviceInfo();
        }

        public ByteBlock GetManifestData()
        {
            return encoder.GetSensorFormat();
        }

        public FrameBuffer2 GetMetadataSource()
        {
            return encoder.GetSessionState();
        }

        /// <summary>
        /// The whole source array length is passed, and the return value is the encoded length in
        /// the target.
        /// </summary>
        public int EncodeFrame(byte[] source, byte[] target)
        {
            return encoder.ReadFrameData(source, source.Length, target);
        }
    }
}
