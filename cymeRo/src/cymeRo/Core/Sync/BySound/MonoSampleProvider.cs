/*
 * Downmixes a multichannel sample source to one channel, where each output sample is the weighted
 * average of one input frame's channel samples. Reads go through a reusable interleaved buffer,
 * and the reported format is IEEE float mono at the source's sample rate.
 */
using System.Linq;
using NAudio.Wave;

namespace cymeRo.Core.Sync.BySound
{
    /// <summary>
    /// Поставщик семплов, сводящий многоканальный звук в моно взвешенным усреднением каналов.
    /// </summary>
    sealed class MonoSampleProvider : ISampleProvider
    {
        private readonly ISampleProvider _sampleProvider;
        /// <summary>
        /// One weight per source channel, by channel index; the default of 1 each gives a plain
        /// average.
        /// </summary>
        private readonly float[] _multipliers;

        private float[] _buffer;
        private readonly WaveFormat _waveFormat;

        /// <summary>
        /// Создать провайдер.
        /// </summary>
        /// <param name="sampleProvider">Источник семплов.</param>
        /// <param name="multipliers">Веса каналов.</param>
        public MonoSampleProvider(ISampleProvider sampleProvider, float[] multipliers = null)
        {
            _sampleProvider = sampleProvider;

            // По умолчанию все каналы с весом 1.
            _multipliers = multipliers ?? Enumerable.Repeat(1f, sampleProvider.WaveFormat.Channels).ToArray();

            _waveFormat = WaveFormat.CreateIeeeFloatWaveFormat(sampleProvider.WaveFormat.SampleRate, 1);
        }


        /// <inheritdoc />
        public WaveFormat WaveFormat => _waveFormat;

        /// <inheritdoc />
        public int Read(float[] buffer, int offset, int count)
        {
            var channels = _sampleProvider.WaveFormat.Channels;
            var desiredRead = count * channels;

            // ensure we have a buffer to read samples into
            if (_buffer == null || _buffer.Length < desiredRead)
            {
                // Grown only when a larger request arrives, so later reads reuse it.
                _buffer = new float[desiredRead];
            }

            // Dividing interleaved samples by channels gives whole frames: stereo with count 512
            // requests 1024, and 1023 read yields 511.
            var samplesRead = _sampleProvider.Read(_buffer, 0, desiredRead) / channels;

            for (var i = 0; i < samplesRead; ++i)
            {
                var monosample = 0f;
                var sum = 0f;

                for (var ii = 0; ii < channels; ++ii)
                {
                    var multiplier = _multipliers[ii];
                    monosample += _buffer[i * channels + ii] * multiplier;
                    sum += multiplier;
                }

                // Weights {1,3} with samples 0.2 and 0.6 give (0.2+1.8)/4 = 0.5.
                buffer[offset + i] = (monosample / sum);
            }

            return samplesRead;
        }
    }
}
