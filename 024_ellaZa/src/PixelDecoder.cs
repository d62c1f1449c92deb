using System;
using cytaRia.Imaging;
using ellaZa.Codecs;

/// <summary>
/// Декомпрессия цветного видео.
/// </summary>
internal sealed class PixelDecoder : IRawFrame, ICodec
{
    private readonly CameraSettings _settings;

    private readonly Statistics _statistics;

    private readonly IBitmapConverter _converter;

    /// <summary>
    /// Идентификатор типа кодека.
    /// </summary>
    public readonly CodecTypeId codecType;

    /// <summary>
    /// Создать.
    /// </summary>
    /// <param name="item">Описатели свойств файла видео.</param>
    /// <param name="statistics">Сериализованная статистика.</param>
    /// <param name="converter">Преобразователь изображения.</param>
    public PixelDecoder(IKeyedItem item, IByteSource statistics, IBitmapConverter converter)
    {
        _settings = new CameraSettings();
        _settings.Deserialize(item.GetBytes());
        _converter = converter;
        _statistics = new Statistics();
        // Empty or missing statistics leave a default Statistics object.
        if (statistics.GetBytes() != null && (statistics.GetBytes().Length != 0))
            _statistics.Deserialize(statistics.GetBytes());
        codecType = (CodecTypeId)item.GetTypeId();
        // Runs after _converter is set, because decoding the regions converts through it.
        DecodeCropRegion();
    }

    /// <summary>
    /// Параметры камеры.
    /// </summary>
    public IOptionalIndexMetadata GetDecoder()
    {
        return _settings;
    }

    IFrameMetadata IRawFrame.GetMetadata()
    {
        return GetDecoder();
    }

    /// <summary>
    /// Статистика.
    /// </summary>
    public IStatisticsSource GetStatistics()
    {
        return _statistics;
    }

    private void DecodeCropRegion()
    {
        _settings.SetCropRegion(new ByteArrayPair(
            DecodeRegion(_settings.GetCropRegion().First),
            DecodeRegion(_settings.GetCropRegion().Second)));
    }

    private byte[] DecodeRegion(byte[] data)
    {
        if (data != null && data.Length != 0)
        {
            // The expected region size comes from the camera dimensions and the converter's target
            // format.
            var info = new BitmapInfo
            {
                Width = _settings.GetWidth(),
                Height = _settings.GetHeight(),
                Format = GetFormat()
            };
            var result = new byte[info.ImageSizeInBytes];
            // A failed conversion returns 0, which never equals the buffer length, so it surfaces
            // here as corrupt data.
            if (TryDecodeInto(data, 0, data.Length, result) != result.Length) throw new CorruptDataException();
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
    /// <returns>Количество байтов результата декомпрессии или 0 при ошибке.</returns>
    public int TryDecodeInto(byte[] postData, int postOffset, int postSizeInBytes, byte[] decmprData)
    {
        try
        {
            BitmapInfo info;
            var sizeInBytes = _converter.Convert(postData, postOffset, postSizeInBytes, decmprData, out info);
            // A frame whose dimensions differ from the camera settings is rejected the same way as
            // a conversion error.
            if (info.Width != _settings.GetWidth() || info.Height != _settings.GetHeight())
                return 0;
            return sizeInBytes;
        }
        catch (Exception)
        {
            return 0;
        }
    }

    /// <summary>
    /// Формат изображения.
    /// </summary>
    public BitmapFormat GetFormat()
    {
        return _converter.GetTargetFormat();
    }

    /// <summary>
    /// Признак записи с вычтенным фоном.
    /// </summary>
    public bool IsCompressed()
    {
        return false;
    }

    /// <summary>
    /// Область обрезки.
    /// </summary>
    public ByteArrayPair GetCropRegion()
    {
        return _settings.GetCropRegion();
    }

    /// <summary>
    /// Ширина кадра.
    /// </summary>
    public int GetStrideBytes()
    {
        return _settings.GetWidth();
    }

    /// <summary>
    /// Высота кадра.
    /// </summary>
    public int GetRowCount()
    {
        return _settings.GetHeight();
    }

    /// <summary>
    /// Размер кадра в байтах.
    /// </summary>
    public int GetBitDepth()
    {
        // Full frame size, e.g. 3 bytes per pixel at 640x480 gives 921600 bytes.
        return GetFormat().BytesPerPixel() * GetStrideBytes() * GetRowCount();
    }
}
