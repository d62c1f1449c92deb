using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using cytaRia;
using cymeRo.Base;
using cymeRo.Base.Helpers;
using cymeRo.Base.SoundSource;
using NAudio.Wave;

namespace cymeRo.Microphone
{
    /// <summary>
    /// A wave-in capture device as a sound source: 16-bit PCM, mono or stereo, captured by
    /// <see cref="WaveInEvent"/> and handed on as it arrives through <see cref="SoundDataReady"/>.
    /// </summary>
    internal sealed class MicrophoneSoundSource : ISoundSource
    {
        private static readonly TraceWriter trace = new TraceWriter(typeof (MicrophoneSoundSource));

        private static readonly int[] frequencies = { 44100, 48000 };

        private readonly int deviceNumber;

        private readonly string productName;

        private readonly SoundMode[] supportedModes;

        private readonly StatusAndErrorMessagePair<SoundSourceStatus> status;

        private readonly object syncRoot = new object();

        private SoundMode currentMode;

        private WaveInEvent waveIn;

        public MicrophoneSoundSource(int deviceNumber, string productName, int channels)
        {
            this.deviceNumber = deviceNumber;
            this.productName = productName;
            supportedModes = (channels >= 2 ? new[] { SoundChannels.Mono, SoundChannels.Stereo } : new[] { SoundChannels.Mono })
                .SelectMany(c => frequencies.Select(f => new SoundMode(c, f))).ToArray();
            // The most channels at the first frequency.
            DefaultMode = supportedModes[supportedModes.Length - frequencies.Length];
            currentMode = DefaultMode;
            status = new StatusAndErrorMessagePair<SoundSourceStatus>(this, SoundSourceStatus.Error);
            status.SetNonErrorStatus(SoundSourceStatus.Ready);
            status.Changed = (s, e) => StatusChanged?.Invoke(this, e);
        }

        internal bool IsSameDevice(MicrophoneSoundSource other) => other.deviceNumber == deviceNumber && other.productName == productName;

        public string ModelName => productName;

        public string ModelImageResourceName => null;

        public string DevicePath => deviceNumber.ToString(CultureInfo.InvariantCulture);

        public IEnumerable<IProperty> AllProperties => Enumerable.Empty<IProperty>();

        public bool SetProperty(IProperty property, object value) => false;

        public object GetProperty(IProperty property) => null;

        public bool IsPropertyEnabled(IProperty property) => false;

        public IEnumerable<SoundMode> SupportedModes => supportedModes;

        public SoundMode DefaultMode { get; }

        /// <summary>
        /// Set while the source is not streaming (SoundSourceBundle stops it first): the device is
        /// opened in this mode by <see cref="StartStreaming"/>.
        /// </summary>
        public SoundMode CurrentMode
        {
            get { return currentMode; }
            set { currentMode = value; }
        }

        public SoundSourceStatus Status => status.Status;

        public string ErrorMessage => status.ErrorMessage;

        public event EventHandler StatusChanged;

        public event EventHandler<SoundDataReadyArgs> SoundDataReady;

        /// <summary>
        /// Opens the device in <see cref="CurrentMode"/>. A device that can't be opened puts the
        /// source into Error with the reason and returns false.
        /// </summary>
        public bool StartStreaming()
        {
            lock (syncRoot)
            {
                if (waveIn != null)
                    return true;

                waveIn = new WaveInEvent
                {
                    DeviceNumber = deviceNumber,
                    WaveFormat = new WaveFormat(currentMode.FrequencyHz, currentMode.BytesPerChannel * 8, (int) currentMode.Channels)
                };
                waveIn.DataAvailable += HandleDataAvailable;
                waveIn.RecordingStopped += HandleRecordingStopped;
                try
                {
                    waveIn.StartRecording();
                }
                catch (Exception exc)
                {
                    trace.Error(exc, "Unable to start capture from {0}", productName);
                    waveIn.Dispose();
                    waveIn = null;
                    status.SetError(exc);
                    return false;
                }
            }

            status.SetNonErrorStatus(SoundSourceStatus.Streaming);
            return true;
        }

        public void StopStreaming()
        {
            lock (syncRoot)
            {
                if (waveIn == null)
                    return;
                // The device is closed by HandleRecordingStopped once its capture thread has ended.
                var stopping = waveIn;
                waveIn = null;
                stopping.DataAvailable -= HandleDataAvailable;
                stopping.StopRecording();
            }

            status.SetNonErrorStatus(SoundSourceStatus.Ready);
        }

        /// <summary>
        /// Runs on the capture thread. The buffer is the device's own and is queued again after
        /// this returns, so handlers copy what they keep.
        /// </summary>
        internal void HandleDataAvailable(object sender, WaveInEventArgs e)
        {
            SoundDataReady?.Invoke(this, new SoundDataReadyArgs(e.Buffer, e.BytesRecorded, currentMode));
        }

        /// <summary>
        /// Closes the device whose capture has ended. If it ended by itself (the device was
        /// unplugged or failed), the source goes into Error with the reason.
        /// </summary>
        internal void HandleRecordingStopped(object sender, StoppedEventArgs e)
        {
            var stopped = (WaveInEvent) sender;
            stopped.RecordingStopped -= HandleRecordingStopped;
            stopped.Dispose();

            lock (syncRoot)
            {
                if (stopped != waveIn)
                    return;
                stopped.DataAvailable -= HandleDataAvailable;
                waveIn = null;
            }

            if (e.Exception != null)
                status.SetError(e.Exception);
            else
                status.SetNonErrorStatus(SoundSourceStatus.Ready);
        }
    }
}
