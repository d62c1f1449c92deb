/*
 * Event data carrying one file name, fixed at construction and read-only afterwards.
 */
using System;

internal sealed class FileEventArgs : EventArgs
{
    private readonly string fileName;

    public FileEventArgs(string fileName)
    {
        this.fileName = fileName;
    }

    public string FileName
    {
        get { return fileName; }
    }
}
