namespace libfreenect2Net
{
	/// <summary>
	/// Colour packet processor of the pipeline a device is opened with.
	/// </summary>
	public enum ColorProcessor
	{
		/// <summary>
		/// No processor chosen: the native library picks its default pipeline.
		/// </summary>
		Default
	}
}
