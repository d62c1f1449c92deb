using System.IO;

/// <summary>
/// Thrown when stored data does not have the layout its reader expects (wrong marker, impossible size, truncated
/// block). It is an IOException, so the readers that catch I/O errors keep it as the frame's error.
/// </summary>
internal sealed class InvalidFrameException : IOException
{
    public InvalidFrameException()
    {
    }

    public InvalidFrameException(string message) : base(message)
    {
    }
}
