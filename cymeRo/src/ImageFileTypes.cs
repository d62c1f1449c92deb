/*
 * Exposes one default file type built from two resource strings.
 */
using cytaRia;

internal sealed class ImageFileTypes : FileTypesGroup
{
    public static readonly FileType Default = new FileType(EncryptedResourceLoader.GetString(382293967), EncryptedResourceLoader.GetString(382293975));
}
