using System;
using System.Collections.Generic;
using System.Linq;

using cytaRia;
using cymeRo.Base.SoundSource;
using NAudio.Wave;

namespace cymeRo.Microphone
{
    /// <summary>
    /// Lists the sound capture devices of the Windows wave-in API. A device keeps its source for as
    /// long as it is listed under the same number and name, so sources of two enumerations can be
    /// compared.
    /// </summary>
    public sealed class SoundSourceProvider : ISoundSourceProvider
    {
        public static readonly SoundSourceProvider Instance = new SoundSourceProvider();

        private static readonly TraceWriter trace = new TraceWriter(typeof (SoundSourceProvider));

        private readonly List<MicrophoneSoundSource> sources = new List<MicrophoneSoundSource>();

        private SoundSourceProvider()
        {
        }

        /// <summary>
        /// A machine without a sound card, or without the wave-in API, lists no device. Sources of
        /// devices that are gone are stopped and dropped; a source in Error is replaced by a new one.
        /// </summary>
        public IEnumerable<ISoundSource> Enumerate()
        {
            var present = new List<MicrophoneSoundSource>();
            try
            {
                for (int i = 0, count = WaveIn.DeviceCount; i < count; i++)
                {
                    var capabilities = WaveIn.GetCapabilities(i);
                    present.Add(new MicrophoneSoundSource(i, capabilities.ProductName, capabilities.Channels));
                }
            }
            catch (Exception exc)
            {
                trace.Error(exc, "Sound capture devices can't be listed");
            }

            lock (sources)
            {
                foreach (var gone in sources.Where(s => s.Status == SoundSourceStatus.Error || !present.Any(p => p.IsSameDevice(s))).ToList())
                {
                    gone.StopStreaming();
                    sources.Remove(gone);
                }

                sources.AddRange(present.Where(p => !sources.Any(s => s.IsSameDevice(p))));

                return sources.ToList<ISoundSource>();
            }
        }

        public void Dispose()
        {
            lock (sources)
            {
                foreach (var source in sources)
                    source.StopStreaming();
                sources.Clear();
            }
        }
    }
}
