/*
 * Opens writable audio streams for a sound format, supporting only WAVE.
 */
using System.IO;
using cymeRo.Base;
using cymeRo.Core.Player;
using NAudio.Wave;

internal static class WaveStreamFactory
{
	public static Stream OpenWaveStream(string path, IResolutionInfo audioInfo, SoundFormat soundFormat)
	{
		switch (soundFormat)
		{
			case SoundFormat.Wave:
				return CreateWaveFileWriter(path, audioInfo);
			default:
				// Any other format throws NotSupportedException naming it.
				throw new System.NotSupportedException(string.Format(EncryptedResourceLoader.GetString(382324678), soundFormat));
		}
	}

	public static WaveFormat CreateWaveFormat(IResolutionInfo audioInfo)
	{
		// WaveFormat takes rate, bits and channels, so values 44100, 2 and 2 give 16-bit stereo at
		// 44.1 kHz.
		return new WaveFormat(audioInfo.GetMinHeight(), audioInfo.GetMaxWidth() * 8, audioInfo.GetMinWidth());
	}

	private static Stream CreateWaveFileWriter(string path, IResolutionInfo audioInfo)
	{
		return new WaveFileWriter(path, CreateWaveFormat(audioInfo));
	}
}
