/*
 * Rebuilds calibration settings and frame statistics from a stored sensor code and metadata, then
 * turns any stored background images back into pixel buffers. The constructor loads the settings
 * first and sizes the shared tile buffer from them. Only then does it decode both backgrounds,
 * because Decode needs the converter, the tile buffer and the settings in place. Each decode runs
 * the converter into the tile buffer and then rearranges that tile into the Bayer output, which
 * reverses the order of the encoder's steps.
 */
using cytaRia.Imaging;

internal sealed class BayerJpegDecoder : IFrameStream, ICodec
{
    private readonly CalibrationSettings settings;
    private readonly FrameBuffer2 frameBuffer;
    private readonly IFrameConverter converter;
    private readonly byte[] tileBuffer;
    public readonly short CodecId;

    public BayerJpegDecoder(ISensorCodeProvider codeProvider, IRawDataProvider metaData, IFrameConverter frameConverter)
    {
        converter = frameConverter;
        settings = new CalibrationSettings();
        settings.SetData(codeProvider.GetRawData());
        // Sized from the loaded settings, so it must come after SetData.
        tileBuffer = new byte[settings.GetFrameCount()];
        frameBuffer = new FrameBuffer2();
        // Statistics are restored only when the metadata is non-null and non-empty; otherwise the
        // buffer stays newly created.
        if (metaData.GetRawData() != null && metaData.GetRawData().Length != 0)
        {
            frameBuffer.Deserialize(metaData.GetRawData());
        }
        CodecId = codeProvider.GetSensorCode();
        DecodeBackground();
    }

    public IRotationSource GetImage()
    {
        return settings;
    }

    IVideoSource2 IFrameStream.GetSource()
    {
        return GetImage();
    }

    public IFrameStatistics GetStatistics()
    {
        return frameBuffer;
    }

    private void DecodeBackground()
    {
        settings.Background = new PixelBufferPair(DecodeBackgroundImage(settings.Background.primary), DecodeBackgroundImage(settings.Background.secondary));
    }

    private byte[]? DecodeBackgroundImage(byte[]? input)
    {
        if (input != null && input.Length != 0)
        {
            BitmapInfo bitmapInfo = new BitmapInfo
            {
                Width = settings.GetWidth(),
                Height = settings.GetHeight(),
                Format = GetFormat()
            };
            byte[] decoded = new byte[bitmapInfo.ImageSizeInBytes];
            // Decode returns the tile buffer length, so this check compares that length with the
            // expected image size and throws when they differ.
            if (Decode(input, 0, input.Length, decoded) != decoded.Length)
            {
                throw new InvalidFrameException();
            }
            return decoded;
        }
        return null;
    }

    public int Decode(byte[] input, int inputOffset, int inputLength, byte[] output)
    {
        // Writes into the shared tile buffer, so overlapping Decode calls would overwrite each
        // other's data.
        converter.Convert(input, inputOffset, inputLength, tileBuffer, out BitmapInfo _);
        ImageConverters.BayerFromTile(tileBuffer, settings.GetWidth(), settings.GetHeight(), output);
        return tileBuffer.Length;
    }

    public BitmapFormat GetFormat()
    {
        return converter.GetBitmapFormat();
    }

    public bool IsEnabled()
    {
        return false;
    }

    public PixelBufferPair Background => settings.Background;

    public int GetFrameWidth()
    {
        return GetImage().GetWidth();
    }

    public int GetFrameHeight()
    {
        return GetImage().GetHeight();
    }

    public int GetFrameCount()
    {
        return GetImage().GetFrameCount();
    }
}
