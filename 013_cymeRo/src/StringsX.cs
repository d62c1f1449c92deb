/// <summary>
/// The program's text of its export and calibration dialogs, lost with its resources: each text is
/// its name, as EncryptedResourceLoader gives its hidden strings as their ids.
/// </summary>
internal static class StringsX
{
    public static string FileType_CSV => nameof(FileType_CSV);
}
