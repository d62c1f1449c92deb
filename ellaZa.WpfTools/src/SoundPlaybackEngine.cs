/*
 * Plays PCM audio that the caller pushes in: the bytes go into a WaveProvider ring buffer, and an
 * NAudio WaveOutEvent pulls them from it on the chosen output device. Every WaveOutEvent call
 * (creation with Init, Play, Dispose and GetPosition) is marshalled onto the dispatcher thread
 * shared by the provider that made the engine. Data, volume and buffer figures go straight to the
 * WaveProvider, which guards its own state. Run must be called after construction to start
 * playback, and Dispose releases the device.
 */
namespace ellaZa.WpfTools
{
    using System;

    using ellaZa.Player;

    using NAudio.Wave;

    internal class SoundPlaybackEngine : ISoundPlaybackEngine
    {
        private readonly WaveProvider waveProvider;
        private readonly DispatcherThread dispatcherThread;
        private readonly WaveOutEvent waveOut;

        internal SoundPlaybackEngine(int deviceIndex, WaveProvider waveProvider, DispatcherThread dispatcherThread)
        {
            this.waveProvider = waveProvider;
            this.dispatcherThread = dispatcherThread;
            this.waveOut = CreateWaveOut(deviceIndex);
        }

        private WaveOutEvent CreateWaveOut(int deviceIndex)
        {
            WaveOutEvent woe = null;
            dispatcherThread.Invoke(new Action(() =>
            {
                // The 100 ms set here is what LatencyInSeconds reports, as 0.1.
                woe = new WaveOutEvent()
                {
                    DesiredLatency = 100,
                    DeviceNumber = deviceIndex,
                };
                woe.Init(waveProvider);
            }));
            return woe;
        }

        public double Volume
        {
            get { return waveProvider.Volume; }
            set
            {
                // Clamped to 0..1, so 1.5 becomes 1.0 and -0.2 becomes 0; the values 0 and 1 take
                // the WaveProvider's clear and plain-copy paths.
                value = Math.Min(1.0, Math.Max(0.0, value));
                waveProvider.Volume = (float)value;
            }
        }

        public void AddDataPortion(byte[] data, int offset, int count)
        {
            waveProvider.AddDataPortion(data, offset, count);
        }

        public void Run()
        {
            dispatcherThread.Invoke(new Action(() => waveOut.Play()));
        }

        public void Dispose()
        {
            dispatcherThread.Invoke(new Action(() => waveOut.Dispose()));
        }

        public int MaxBufferSizeInBytes
        {
            get
            {
                return waveProvider.MaxBufferSizeInBytes;
            }
        }

        public double MaxBufferSizeInSeconds
        {
            get
            {
                // Seconds are bytes divided by the byte rate. For 16-bit stereo at 44100 Hz this
                // is 882000 / 176400 = 5 s, which is the provider's whole ring buffer.
                return (double)waveProvider.MaxBufferSizeInBytes / waveProvider.RateInBytesPerSecond;
            }
        }

        public int UsedBufferSizeInBytes
        {
            get
            {
                return waveProvider.UsedBufferSizeInBytes;
            }
        }

        public double UsedBufferSizeInSeconds
        {
            get
            {
                return (double)waveProvider.UsedBufferSizeInBytes / waveProvider.RateInBytesPerSecond;
            }
        }

        public double LatencyInSeconds
        {
            get
            {
                return waveOut.DesiredLatency / 1000.0;
            }
        }

        public int RateInBytesPerSecond
        {
            get
            {
                return waveProvider.RateInBytesPerSecond;
            }
        }

        public long CurrentPositionInBytes
        {
            get
            {
                long res = 0;
                // Queried on the dispatcher thread like the other WaveOutEvent calls. This is the
                // device's position, kept apart from TotalReadInBytes, which counts the bytes
                // pulled from the ring buffer.
                dispatcherThread.Invoke(new Action(() => res = waveOut.GetPosition()));
                return res;
            }
        }

        public double CurrentPositionInSeconds
        {
            get
            {
                return (double)CurrentPositionInBytes / RateInBytesPerSecond;
            }
        }

        public long TotalReadInBytes
        {
            get
            {
                return waveProvider.TotalReadInBytes;
            }
        }

        public double TotalReadInSeconds
        {
            get
            {
                return waveProvider.TotalReadInSeconds;
            }
        }
    }
}
