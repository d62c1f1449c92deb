using System.IO;

/// <summary>
/// Names of the files a recording writes: the recording itself, and in a distributed recording the
/// master's file (prefixed) and each slave's file (its index appended) in the same folder.
/// </summary>
internal static class FileNameHelper
{
    /// <summary>
    /// The recording file for a chosen name: the name with the recording file's extension.
    /// </summary>
    public static string GetVideoPath(string fileName)
    {
        return Path.ChangeExtension(fileName, ImageFileTypes.Default.Extension);
    }

    public static string GetPrefixedPath(string path)
    {
        return Path.Combine(Path.GetDirectoryName(path), "_" + Path.GetFileName(path));
    }

    /// <summary>
    /// Slaves are numbered from 1: the first slave of "take.ext" writes "take_1.ext".
    /// </summary>
    public static string GetPostfixedFileName(string fileName, int index)
    {
        return Path.GetFileNameWithoutExtension(fileName) + "_" + (index + 1) + Path.GetExtension(fileName);
    }
}
