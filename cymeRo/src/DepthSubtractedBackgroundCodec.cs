using System;
using cytaRia.Imaging;
using ellaZa.Codecs;

/// <summary>
/// Decoder for depth streams compressed with LZ4 (codes 293 and 294) or LZF (codes 298 and 299).
/// The stored background frames are decompressed once, when the codec is constructed.
/// </summary>
internal sealed class DepthSubtractedBackgroundCodec : IFrameStream, ICodec
{
    private readonly DepthCalibrationState calibration;
    private readonly FrameBuffer2 frameBuffer;
    private readonly ITransformBlock transform;
    private readonly Byte[] _decompressLength;
    public readonly CodecTypeId codecType;

    public DepthSubtractedBackgroundCodec(ISensorCodeProvider model, IRawDataProvider codecConfig)
    {
        calibration = new DepthCalibrationState();
        calibration.SetData(model.GetRawData());

        frameBuffer = new FrameBuffer2();
        // Statistics data is optional; a null or empty blob leaves the frame buffer in its default
        // state.
        if (codecConfig.GetRawData() != null && codecConfig.GetRawData().Length != 0)
        {
            frameBuffer.Deserialize(codecConfig.GetRawData());
        }

        // The scratch buffer's size is the exact byte length every decoded frame must have. Both
        // decode methods reject any other result.
        _decompressLength               = new Byte[calibration.GetFrameCount()];
        codecType                       = (CodecTypeId)model.GetSensorCode();

        switch (codecType)
        {
            case (CodecTypeId)293:
            case (CodecTypeId)294:
                transform = new Lz4Codec();
                break;

            case (CodecTypeId)298:
            case (CodecTypeId)299:
                transform = new LzfCodec();
                break;
        }

        // Wraps the selected compressor so its output is padded to the frame byte length.
        transform           = new PaddedTransform(transform, calibration.GetFrameCount());
        // Must run last, because it relies on the transform and the scratch buffer length set
        // above.
        DecodeBackground();
    }

    public ICalibrationSource GetFrameInfo()
    {
        return calibration;
    }

    IVideoSource2 IFrameStream.GetSource()
    {
        return GetFrameInfo();
    }

    [System.Runtime.CompilerServices.SpecialName]
    public IFrameStatistics GetStatistics()
    {
        return frameBuffer;
    }

    public Int32 DecodeToUshorts(Byte[] buffer, Int32 offset, Int32 size, UInt16[] depth16)
    {
        // Decodes into the shared scratch buffer, so concurrent calls on one instance would
        // overwrite each other's data.
        Int32 read = transform.TransformFinalBlock(buffer, offset, size, _decompressLength, _decompressLength.Length);

        if (read != _decompressLength.Length)
        {
            throw new InvalidFrameException();
        }

        Buffer.BlockCopy(_decompressLength, 0, depth16, 0, read);
        // Returns the count of 16-bit samples: a 614400-byte frame yields 307200 values.
        return read/2;
    }

    private void DecodeBackground()
    {
        // Replaces the compressed background pair with its decompressed form. A missing or empty
        // half stays null.
        calibration.Background = new PixelBufferPair(DecodeBackground(calibration.Background.primary), DecodeBackground(calibration.Background.secondary));
    }

    private Byte[] DecodeBackground(Byte[] compressed)
    {
        if (compressed != null && compressed.Length != 0)
        {
            Byte[] bytes = new Byte[_decompressLength.Length];
            if (Decode(compressed, 0, compressed.Length, bytes) != bytes.Length)
            {
                throw new InvalidFrameException();
            }

            return bytes;
        }

        return null;
    }

    public Int32 Decode(Byte[] buffer, Int32 offset, Int32 size, Byte[] data)
    {
        Int32 read = transform.TransformFinalBlock(buffer, offset, size, data, data.Length);
        // Checked against the frame byte length, not data.Length, so a larger target buffer still
        // fails on a short frame.
        if (read != _decompressLength.Length)
        {
            throw new InvalidFrameException();
        }

        return read;
    }

    [System.Runtime.CompilerServices.SpecialName]
    public Boolean IsEnabled()
    {
        return this.codecType == CodecTypeId.DepthSubtractedBackgroundLzf || this.codecType == CodecTypeId.DepthSubtractedBackgroundLz4; 
    }

    [System.Runtime.CompilerServices.SpecialName]
    public BitmapFormat GetFormat()
    {
        return default(BitmapFormat);
    }

    public PixelBufferPair Background
    {
        get { return calibration.Background; }
    }

    [System.Runtime.CompilerServices.SpecialName]
    public Int32 GetFrameWidth()
    {
        return calibration.GetWidth();
    }
    [System.Runtime.CompilerServices.SpecialName]
    public Int32 GetFrameHeight()
    {
        return calibration.GetHeight();
    }
    [System.Runtime.CompilerServices.SpecialName]
    public Int32 GetFrameCount()
    {
        return calibration.GetFrameCount();
    }
}
