using System;
using cytaRia.Imaging;
using ellaZa.Codecs;

/// <summary>
/// Декомпрессия видео глубины.
/// </summary>
internal sealed class CodecPipeline : IRawFrame, ICodec
{
    private readonly DepthCalibration2 _calibration;

    private readonly Statistics _statistics;

    private readonly ICodecTransform _decompressor;

    private readonly byte[] _frame;

    /// <summary>
    /// Идентификатор типа кодека.
    /// </summary>
    public readonly CodecTypeId CodecType;

    /// <summary>
    /// Создать, используя объект, содержащий информацию о параметрах формата декомпрессируемого видео.
    /// </summary>
    /// <param name="item">Описатели свойств файла видео.</param>
    /// <param name="statistics">Сериализованная статистика.</param>
    public CodecPipeline(IKeyedItem item, IByteSource statistics) {
        _calibration = new DepthCalibration2();
        _calibration.Deserialize(item.GetBytes());
        _statistics = new Statistics();
        // Empty or missing statistics leave a default Statistics object instead of failing on
        // deserialization.
        if (statistics.GetBytes() != null && (statistics.GetBytes().Length != 0))
            _statistics.Deserialize(statistics.GetBytes());
        // Holds one whole decoded frame; its length is the exact size every decode must produce.
        _frame = new byte[_calibration.GetStride()];
        CodecType = (CodecTypeId)item.GetTypeId();
        // Codec ids other than the four depth types leave the inner decompressor null before it is
        // wrapped.
        switch (CodecType)
        {
            case CodecTypeId.DepthLz4:
            case CodecTypeId.DepthSubtractedBackgroundLz4:
                _decompressor = new Lz4Codec();
                break;
            case CodecTypeId.DepthLzf:
            case CodecTypeId.DepthSubtractedBackgroundLzf:
                _decompressor = new WordBuffer();
                break;
        }
        // The wrapper is built with the frame size in bytes so decoding targets that length.
        _decompressor = new PaddedTransform(_decompressor, _calibration.GetStride());
        // Must run last, because it decodes through _decompressor and sizes its output from
        // _frame.
        DecodeCropRegion();
    }

    /// <summary>
    /// Параметры калибровки.
    /// </summary>
    public IDepthCalibration GetSettings()
    {
        return _calibration;
    }

    IFrameMetadata IRawFrame.GetMetadata()
    {
        return GetSettings();
    }

    /// <summary>
    /// Статистика.
    /// </summary>
    public IStatisticsSource GetStatistics()
    {
        return _statistics;
    }

    /// <summary>
    /// Декомпрессировать данные.
    /// </summary>
    /// <param name="postData">Буфер с данными, которые нужно декомпрессировать.</param>
    /// <param name="postOffset">Смещение в буфере, откуда начинать считывать данные.</param>
    /// <param name="postSizeInBytes">Количество читаемых из буфера байт.</param>
    /// <param name="pixels">Куда поместить результат.</param>
    /// <returns>Количество пикселей.</returns>
    public int DecodeToUShorts(byte[] postData, int postOffset, int postSizeInBytes, ushort[] pixels)
    {
        var sizeInBytes = _decompressor.Decode(postData, postOffset, postSizeInBytes, _frame, _frame.Length);
        // A frame shorter or longer than the calibrated size is treated as corrupt rather than
        // partly copied.
        if (sizeInBytes != _frame.Length) throw new CorruptDataException();
        System.Buffer.BlockCopy(_frame, 0, pixels, 0, sizeInBytes);
        // Depth pixels are two bytes each, e.g. 640x480 gives 614400 bytes and 307200 pixels.
        return sizeInBytes / 2;
    }

    private void DecodeCropRegion()
    {
        // The stored crop regions are compressed; they are replaced in place with decoded,
        // frame-sized buffers.
        _calibration.SetCropRegion(new ByteArrayPair(
            DecodeRegion(_calibration.GetCropRegion().First),
            DecodeRegion(_calibration.GetCropRegion().Second)));
    }

    private byte[] DecodeRegion(byte[] data)
    {
        // A missing or empty region stays null rather than becoming an empty buffer.
        if (data != null && data.Length != 0)
        {
            var result = new byte[_frame.Length];
            if (DecodeToBytes(data, 0, data.Length, result) != result.Length) throw new CorruptDataException();
            return result;
        }
        return null;
    }

    /// <summary>
    /// Декомпрессировать данные.
    /// </summary>
    /// <param name="postData">Буфер с данными, которые нужно декомпрессировать.</param>
    /// <param name="postOffset">Смещение в буфере, откуда начинать считывать данные.</param>
    /// <param name="postSizeInBytes">Количество читаемых из буфера байт.</param>
    /// <param name="decmprData">Буфер памяти, куда помещается результат декомпрессии.</param>
    /// <returns>Количество байтов результата декомпрессии, помещённых в буфер <paramref name="decmprData"/>.</returns>
    public int DecodeToBytes(byte[] postData, int postOffset, int postSizeInBytes, byte[] decmprData)
    {
        var sizeInBytes = _decompressor.Decode(postData, postOffset, postSizeInBytes, decmprData, decmprData.Length);
        // The check is against the frame length, not decmprData.Length, so the target must be
        // exactly one frame for the result to be accepted.
        if (sizeInBytes != _frame.Length) throw new CorruptDataException();
        return sizeInBytes;
    }

    /// <summary>
    /// Признак записи с вычтенным фоном.
    /// </summary>
    public bool IsCompressed()
    {
        return CodecType == CodecTypeId.DepthSubtractedBackgroundLzf
            || CodecType == CodecTypeId.DepthSubtractedBackgroundLz4;
    }

    /// <summary>
    /// Формат изображения.
    /// </summary>
    public BitmapFormat GetFormat()
    {
        return default(BitmapFormat);
    }

    /// <summary>
    /// Область обрезки.
    /// </summary>
    public ByteArrayPair GetCropRegion()
    {
        return _calibration.GetCropRegion();
    }

    /// <summary>
    /// Ширина кадра.
    /// </summary>
    public int GetStrideBytes()
    {
        // Returns the width in pixels from the calibration despite the method name.
        return _calibration.GetWidth();
    }

    /// <summary>
    /// Высота кадра.
    /// </summary>
    public int GetRowCount()
    {
        return _calibration.GetHeight();
    }

    /// <summary>
    /// Размер кадра в байтах.
    /// </summary>
    public int GetBitDepth()
    {
        // Returns the frame size in bytes from the calibration despite the method name.
        return _calibration.GetStride();
    }
}
