/// <summary>
/// Describes a recorded file by its name and length
/// </summary>
internal sealed class RecordedFile
{
	/// <summary>
	/// Name and length are fixed at construction.
	/// </summary>
	private readonly string _fileName;
	private readonly int _length;

	public RecordedFile(string fileName, int length)
	{
		_fileName = fileName;
		_length = length;
	}

	public string FileName
	{
		get { return _fileName; }
	}

	public int GetLength()
	{
		return _length;
	}
}
