namespace cymeRo.Base.SoundSource
{
	/// <summary>
	/// Represents the status of a sound source.
	/// </summary>
	public enum SoundSourceStatus
	{
		/// <summary>
		/// Unknown is 0, the default value of this enum.
		/// </summary>
		Unknown,
		Ready,
		Streaming,
		Error
	}
}
