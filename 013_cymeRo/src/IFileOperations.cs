using System;

internal interface IFileOperations
{
    void Close();
    void SetReadOnly(string path, bool isReadOnly);
    void Flush();
    /// <summary>
    /// The overwrite flag decides whether an existing target is replaced.
    /// </summary>
    ConversionTask CreateFile(string sourcePath, string targetPath, int index, bool overwrite);
    void Reset();
    void Clear();
    void Compact();
    void DeleteFile(string path);
    void Refresh();
    void CreateDirectory(string path);
    void RemoveDirectory(string path);
    void OpenFolder(string path);
    void OpenUri(Uri uri);
    bool FileExists(string path);
    bool DirectoryExists(string path);
    /// <summary>
    /// Checks whether another handle holds the file.
    /// </summary>
    bool IsLocked(string path);
}
