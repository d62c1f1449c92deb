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

    /// <summary>
    /// Whether the file is a master's file of a distributed recording (its name prefixed), which a
    /// merge takes first.
    /// </summary>
    public static bool IsMergeVideo(string path)
    {
        return Path.GetFileName(path).StartsWith("_");
    }

    /// <summary>
    /// The slave's number of a slave's file: "take_2.ext" gives 2.
    /// </summary>
    public static bool TryGetInputRenderNumber(string path, out int number)
    {
        string name = Path.GetFileNameWithoutExtension(path);
        int separator = name.LastIndexOf('_');
        number = 0;
        return separator >= 0 && int.TryParse(name.Substring(separator + 1), out number);
    }

    /// <summary>
    /// The file of the whole distributed recording that a master's or slave's file belongs to:
    /// "_take.ext" and "take_1.ext" give "take.ext". Another file gives null when onlyParts, else
    /// a new name beside it that no file has yet: "hall.ext" gives "hall (1).ext", or "hall (2).ext"
    /// when that one exists.
    /// </summary>
    public static string ChangeFileName(string path, bool onlyParts)
    {
        string name = Path.GetFileNameWithoutExtension(path);
        if (IsMergeVideo(path))
            name = name.Substring(1);
        else if (TryGetInputRenderNumber(path, out _))
            name = name.Substring(0, name.LastIndexOf('_'));
        else if (onlyParts)
            return null;
        else
        {
            int number = 1;
            while (File.Exists(Path.Combine(Path.GetDirectoryName(path), name + " (" + number + ")" + Path.GetExtension(path))))
                number++;
            name += " (" + number + ")";
        }
        return Path.Combine(Path.GetDirectoryName(path), name + Path.GetExtension(path));
    }
}
