/*
 * Event data that carries one file name, stored exactly as given, null included.
 */
using System;

internal sealed class FileNameEventArgs : EventArgs
{
    private readonly string filename;

    public FileNameEventArgs(string filename)
    {
        this.filename = filename;
    }

    public string FileName { get { return filename; } }
}
