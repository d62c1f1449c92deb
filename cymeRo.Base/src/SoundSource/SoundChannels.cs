namespace cymeRo.Base.SoundSource
{
	/// <summary>
	/// Represents the number of sound channels.
	/// </summary>
	public enum SoundChannels
	{
		/// <summary>
		/// No sound channels: the value settings store when no sound mode is chosen.
		/// </summary>
		Empty = 0,

		/// <summary>
		/// The values equal the channel count, so they can be used directly as numbers.
		/// </summary>
		Mono = 1,
		Stereo = 2
	}
}
