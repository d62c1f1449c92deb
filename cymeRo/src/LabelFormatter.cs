/// <summary>
/// Formats an index into one of two resource format strings, passing it as both arguments.
/// </summary>
static class LabelFormatter
{
    public static string FormatIndexPair(int index)
    {
        return string.Format(EncryptedResourceLoader.GetString(382285291), index, index);
    }

    public static string FormatIndexLabel(int index)
    {
        return string.Format(EncryptedResourceLoader.GetString(382285117), index, index);
    }
}
