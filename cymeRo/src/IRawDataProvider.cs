/// <summary>
/// Supplies a raw byte array.
/// </summary>
internal interface IRawDataProvider
{
    byte[] GetRawData();
}
