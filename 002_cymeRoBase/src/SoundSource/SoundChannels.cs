namespace cymeRo.Base.SoundSource
{
	/// <summary>
	/// Represents the number of sound channels.
	/// </summary>
	public enum SoundChannels
	{
		/// <summary>
		/// The values equal the channel count, so they can be used directly as numbers.
		/// </summary>
		Mono = 1,
		Stereo = 2
	}
}
