/*
 * Packs calibration settings for storage, putting each background image in its encoded form while
 * the payload is built. Encoding rearranges a Bayer image into a grayscale tile in a shared buffer
 * and passes that tile to the frame encoder at the quality set in the settings. GetDeviceInfo
 * swaps the encoded backgrounds in and reads the settings data. It then puts the raw backgrounds
 * back in a finally block, so the settings are left unchanged even when building the payload
 * fails.
 */
using System.Linq;
using cytaRia.Imaging;
using ellaZa.Codecs;

internal sealed class BayerJpegEncoder : IDeviceSession, ISensorDevice
{
    private readonly CalibrationSettings settings;
    private readonly IDeviceInfo deviceInfo;
    private readonly IFrameEncoder encoder;
    private readonly CodecTypeId codecId;
    private readonly BitmapInfo bitmapInfo;
    private readonly byte[] tileBuffer;
    private readonly FrameBuffer2 frameBuffer = new FrameBuffer2();

    public BayerJpegEncoder(CalibrationSettings settings, IFrameEncoder encoder, IDeviceInfo deviceInfo = null)
    {
        this.settings = settings;
        this.encoder = encoder;
        this.deviceInfo = deviceInfo;
        codecId = CodecTypeId.BayerJpeg;
        bitmapInfo = new BitmapInfo
        {
            Width = settings.GetWidth(),
            Height = settings.GetHeight(),
            Format = BitmapFormat.Gray8
        };
        // One Gray8 tile of the configured width and height, reused by every ReadFrameData call.
        tileBuffer = new byte[bitmapInfo.ImageSizeInBytes];
    }

    public bool IsSensorReady()
    {
        return false;
    }

    public SensorType GetSensorType()
    {
        return SensorType.Color;
    }

    public IRotationSource GetImage()
    {
        return settings;
    }

    public FrameBuffer2 GetSessionState()
    {
        return frameBuffer;
    }

    public DeviceInfo4 GetDeviceInfo()
    {
        PixelBufferPair background = settings.Background;
        try
        {
            settings.Background = new PixelBufferPair(LimitedImage(settings.Background.primary), LimitedImage(settings.Background.secondary));
            DeviceInfo4 info = new DeviceInfo4(deviceInfo);
            info.SetSensorCode((short)codecId);
            // Taken while the encoded backgrounds are in place, so the payload carries them rather
            // than the raw pixels.
            info.SetPayload(settings.GetData());
            return info;
        }
        finally
        {
            settings.Background = background;
        }
    }

    private byte[]? LimitedImage(byte[]? input)
    {
        if (input != null && input.Length != 0)
        {
            // Twice the input length is the room allowed for the encoder output; the result is
            // trimmed to the length the encoder reports.
            byte[] encoded = new byte[input.Length * 2];
            int encodedLength = ReadFrameData(input, input.Length, encoded);
            return encoded.Take(encodedLength).ToArray();
        }
        return null;
    }

    public ByteBlock GetSensorFormat()
    {
        ByteBlock block = new ByteBlock();
        block.SetData(frameBuffer.Serialize());
        return block;
    }

    public int ReadFrameData(byte[] input, int inputLength, byte[] output)
    {
        ImageConverters.BayerToTile(input, settings.GetWidth(), settings.GetHeight(), tileBuffer);
        return encoder.EncodeFrame(tileBuffer, tileBuffer.Length, bitmapInfo, settings.GetQuality(), output);
    }
}
