using System.IO;
using cymeRo.Base;
using cymeRo.Core.Player;
using NAudio.Wave;

/// <summary>
/// Opens a writable stream for recorded audio; only the wave format is handled, any other value
/// throws.
/// </summary>
internal static class WaveStreamFactory
{
	public static Stream OpenWaveStream(string a, IResolutionInfo c, SoundFormat d)
	{
		switch (d)
		{
			case SoundFormat.Wave:
				return CreateWaveFileWriter(a, c);
			default:
				throw new System.NotSupportedException(string.Format(EncryptedResourceLoader.GetString(382324678), d));
		}
	}

	public static WaveFormat CreateWaveFormat(IResolutionInfo a)
	{
		// NAudio takes sample rate, bits per sample and channels, so GetMaxWidth is read as bytes
		// per sample; 2 gives 16-bit.
		return new WaveFormat(a.GetMinHeight(), a.GetMaxWidth() * 8, a.GetMinWidth());
	}

	private static Stream CreateWaveFileWriter(string a, IResolutionInfo c)
	{
		return new WaveFileWriter(a, CreateWaveFormat(c));
	}
}
