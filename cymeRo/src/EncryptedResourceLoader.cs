using System.Globalization;

/// <summary>
/// Stand-in for the protector's hidden-string loader. The program's own strings stay hidden: no text is decoded,
/// the loader returns the string's id as text.
/// </summary>
internal static class EncryptedResourceLoader
{
    internal static string GetString(int id)
    {
        return id.ToString(CultureInfo.InvariantCulture);
    }
}
