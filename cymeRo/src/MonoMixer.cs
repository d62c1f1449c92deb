/*
 * Downmixes a multichannel sample stream to mono float samples at the same sample rate, each
 * output sample being the weighted average of one frame's channels.
 */
using System.Linq;
using NAudio.Wave;

internal sealed class MonoMixer : ISampleProvider
{
	private readonly ISampleProvider source;

	private readonly float[] channelWeights;

	private float[] sourceBuffer;

	private readonly WaveFormat waveFormat;

	public WaveFormat WaveFormat => waveFormat;

	public MonoMixer(ISampleProvider sourceProvider, float[] weights = null)
	{
		source = sourceProvider;
		// Without weights every channel counts 1, giving a plain mean.
		channelWeights = weights ?? System.Linq.Enumerable.ToArray<float>(System.Linq.Enumerable.Repeat<float>(1f, sourceProvider.WaveFormat.Channels));
		waveFormat = WaveFormat.CreateIeeeFloatWaveFormat(sourceProvider.WaveFormat.SampleRate, 1);
	}

	public int Read(float[] buffer, int offset, int count)
	{
		int i = 0;
		int channels = source.WaveFormat.Channels;
		// count is in output samples, so the source is asked for count times channels; 512 mono
		// samples from stereo need 1024.
		int sourceCount = count * channels;
		// The scratch buffer only grows and is reused across reads.
		if (sourceBuffer == null || sourceBuffer.Length < sourceCount)
		{
			sourceBuffer = new float[sourceCount];
		}
		// Integer division drops a partial trailing frame.
		int framesRead = source.Read(sourceBuffer, 0, sourceCount) / channels;
		while (i < framesRead)
		{
			float weightedSum = 0f;
			float weightSum = 0f;
			for (int j = 0; j < channels; j++)
			{
				float weight = channelWeights[j];
				weightedSum += sourceBuffer[i * channels + j] * weight;
				weightSum += weight;
			}
			// With weights 3 and 1 and samples 0.4 and 0.8, this gives (1.2 + 0.8) / 4 = 0.5.
			buffer[offset + i] = weightedSum / weightSum;
			i++;
		}
		return framesRead;
	}
}
