namespace cytaRia.Imaging
{
	/// <summary>
	/// The gaps between values are deliberate. Stored values depend on these numbers.
	/// </summary>
	public enum BitmapFormat : int
	{
		// Values of BitmapFormat mustn't be changed for backward compatibility

		Unknown = 0,

		Indexed2Bits = 2,

		Indexed4Bits = 4,

		Gray4Bits = 5,

		Gray8 = 8,

		Gray16 = 16,

		Rgb24 = 25,

		Bgr24 = 26,

		Bgr32 = 34,

		Bgra32 = 35
	}
}
