/// <summary>
/// Decoder of one recorded stream: unpacks one stored frame into the caller's buffer and returns the number of bytes
/// written there.
/// </summary>
internal interface ICodec
{
    int Decode(byte[] source, int offset, int count, byte[] destination);
}
