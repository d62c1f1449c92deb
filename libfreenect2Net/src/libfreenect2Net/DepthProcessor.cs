namespace libfreenect2Net
{
	/// <summary>
	/// Depth packet processor of the pipeline a device is opened with.
	/// </summary>
	public enum DepthProcessor
	{
		/// <summary>
		/// No processor chosen: the native library picks its default pipeline.
		/// </summary>
		Default
	}
}
