using ellaZa.Codecs;

/// <summary>
/// Обработка несжатого аудио.
/// </summary>
internal sealed class SoundCodecFactory : IFrameProcessor
{
    /// <summary>
    /// Исходные данные.
    /// </summary>
    private readonly VolumeDescriptor Source;

    /// <summary>
    /// Именованный элемент для метаданных.
    /// </summary>
    private readonly INamedItem Item;

    /// <summary>
    /// Тип кодека.
    /// </summary>
    private readonly CodecTypeId CodecType;

    /// <summary>
    /// Создать.
    /// </summary>
    /// <param name="source">Исходные данные.</param>
    /// <param name="item">Именованный элемент.</param>
    public SoundCodecFactory(VolumeDescriptor source, INamedItem item = null)
    {
        Source = source;
        Item = item;
        // The version written into the metadata is always the uncompressed sound codec id.
        CodecType = CodecTypeId.SoundUncompressed;
    }

    /// <summary>
    /// Получить исходные данные.
    /// </summary>
    /// <returns>Исходные данные.</returns>
    public IRectangle GetSource()
    {
        return Source;
    }

    /// <summary>
    /// Вид дорожки.
    /// </summary>
    /// <returns>Вид дорожки.</returns>
    public TrackKind GetTrackKind()
    {
        return TrackKind.Sound;
    }

    /// <summary>
    /// Получить метаданные кадра.
    /// </summary>
    /// <returns>Метаданные.</returns>
    public MetadataRecord GetFrameMetadata()
    {
        // Item may be null because the constructor parameter is optional; it is passed through as
        // is.
        var metadata = new MetadataRecord(Item);
        metadata.SetVersion((short)CodecType);
        // The serialized source travels as the metadata payload, so a reader must deserialize it
        // the same way.
        metadata.SetData(Source.Serialize());
        return metadata;
    }

    /// <summary>
    /// Данные инициализации.
    /// </summary>
    /// <returns>Пустые данные.</returns>
    public SerializedData GetInitData()
    {
        return new SerializedData();
    }

    /// <summary>
    /// Признак готовности.
    /// </summary>
    /// <returns><c>true</c>.</returns>
    public bool IsReady()
    {
        return true;
    }

    /// <summary>
    /// Обработать данные.
    /// </summary>
    /// <param name="postData">Буфер с исходными данными.</param>
    /// <param name="postSizeInBytes">Количество читаемых из буфера байт.</param>
    /// <param name="decmprData">Буфер памяти, куда помещается результат.</param>
    /// <returns>Количество байтов, помещённых в буфер <paramref name="decmprData"/>.</returns>
    public int Process(byte[] postData, int postSizeInBytes, byte[] decmprData)
    {
        // Uncompressed sound is copied byte for byte; decmprData must hold at least
        // postSizeInBytes bytes or BlockCopy throws.
        System.Buffer.BlockCopy(postData, 0, decmprData, 0, postSizeInBytes);
        // The output size always equals the input size.
        return postSizeInBytes;
    }
}
