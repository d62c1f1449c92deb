internal interface IFrameProcessor
{
    TrackKind GetTrackKind();
    MetadataRecord GetFrameMetadata();
    SerializedData GetHeader();
    int Process(byte[] source, int length, byte[] destination);
    bool IsReady();
}

internal interface IStreamedFrameSource : IFrameProcessor
{
    Statistics GetStreamSource();
}

internal interface ICodecTransform
{
    int Encode(byte[] source, int offset, int count, byte[] destination, int destinationOffset);
    int Decode(byte[] source, int offset, int count, byte[] destination, int destinationOffset);
}
