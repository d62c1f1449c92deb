/*
 * Holds seven string keys, each read once during type initialization from
 * EncryptedResourceLoader.GetString with a fixed numeric identifier, so every reader sees the same
 * values.
 */
namespace Views
{
    internal static class ResourceKeys
    {
        public static readonly string ResourceKey1 = EncryptedResourceLoader.GetString(382272550);
        public static readonly string ResourceKey2 = EncryptedResourceLoader.GetString(382272561);
        public static readonly string ResourceKey3 = EncryptedResourceLoader.GetString(382272599);
        public static readonly string ResourceKey4 = EncryptedResourceLoader.GetString(382272627);

        public static readonly string ResourceKey5 = EncryptedResourceLoader.GetString(382273437);
        public static readonly string ResourceKey6 = EncryptedResourceLoader.GetString(382273444);
        public static readonly string ResourceKey7 = EncryptedResourceLoader.GetString(382273482);
    }
}
