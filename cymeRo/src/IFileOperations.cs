/*
 * Mixes file and directory path operations, the opening of folders and URIs, and parameterless
 * housekeeping calls with CreateFile, which queues a video-to-recording conversion and returns its
 * ConversionTask.
 */
using System;

internal interface IFileOperations
{
    void Close();
    /// <summary>
    /// isReadOnly sets or clears the read-only state for the given path.
    /// </summary>
    void SetReadOnly(string path, bool isReadOnly);
    void Flush();
    /// <summary>
    /// Queues the conversion of a video file into a recording.
    /// </summary>
    ConversionTask CreateFile(string sourceFileName, string destinationFileName, int jpegCompressionQuality, bool allowGoingBackground);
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
    bool IsLocked(string path);
}
