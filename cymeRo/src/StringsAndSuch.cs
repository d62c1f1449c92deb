/// <summary>
/// The program's text of the video sync's video list, lost with its resources: each text is its
/// name, as EncryptedResourceLoader gives its hidden strings as their ids.
/// </summary>
internal static class StringsAndSuch
{
    public static string VideoFileInfo_Depth => nameof(VideoFileInfo_Depth);

    public static string VideoFileInfo_Color => nameof(VideoFileInfo_Color);

    public static string VideoFileInfo_ResolutionSeparator => nameof(VideoFileInfo_ResolutionSeparator);

    public static string VideoFileInfo_SyncNotAvailable => nameof(VideoFileInfo_SyncNotAvailable);

    public static string VideoFileInfo_SyncFrameInfo => nameof(VideoFileInfo_SyncFrameInfo);
}
