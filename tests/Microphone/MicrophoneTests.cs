using System;
using System.Collections.Generic;
using System.Linq;
using cymeRo.Base.SoundSource;
using cymeRo.Microphone;
using NAudio.Wave;
using Xunit;

namespace cymeRo.Tests.Microphone
{
    /// <summary>
    /// The microphones through their provider and sources. This machine has no wave-in API, as a
    /// machine without a sound card has no capture device.
    /// </summary>
    public class MicrophoneTests
    {
        [Fact]
        public void ProviderEnumeratesNoMicrophoneWithoutACaptureDevice()
        {
            Assert.Empty(SoundSourceProvider.Instance.Enumerate());
            Assert.Empty(SoundSourceProvider.Instance.Enumerate());
        }

        [Theory]
        [InlineData(1, SoundChannels.Mono)]
        [InlineData(2, SoundChannels.Stereo)]
        public void CapturedBufferIsHandedOnInTheSourceMode(int deviceChannels, SoundChannels defaultChannels)
        {
            var source = new MicrophoneSoundSource(0, "Microphone", deviceChannels);
            Assert.Equal(SoundSourceStatus.Ready, source.Status);
            Assert.Equal(new SoundMode(defaultChannels, 44100), source.DefaultMode);
            Assert.Equal(deviceChannels * 2, source.SupportedModes.Count());

            var received = new List<SoundDataReadyArgs>();
            source.SoundDataReady += (s, e) => received.Add(e);

            // The device's buffer is longer than what it recorded: only BytesRecorded counts.
            var buffer = new byte[16];
            short[] samples = { 16384, -8192, -32768, 4096, short.MaxValue, short.MaxValue };
            Buffer.BlockCopy(samples, 0, buffer, 0, 8);
            source.HandleDataAvailable(null, new WaveInEventArgs(buffer, 8));

            source.CurrentMode = new SoundMode(SoundChannels.Mono, 48000);
            source.HandleDataAvailable(null, new WaveInEventArgs(buffer, 8));

            Assert.Equal(2, received.Count);
            Assert.Same(buffer, received[0].Data);
            Assert.Equal(8, received[0].DataLength);
            Assert.Equal(source.DefaultMode, received[0].Mode);
            if (defaultChannels == SoundChannels.Stereo)
            {
                // Two frames of left, right: 16384, -8192 and -32768, 4096.
                Assert.Equal(1f, received[0].LeftPeakLevel);
                Assert.Equal(0.25f, received[0].RightPeakLevel);
            }
            else
            {
                Assert.Equal(1f, received[0].LeftPeakLevel);
                Assert.Equal(1f, received[0].RightPeakLevel);
            }

            // Four mono samples at the mode set for the next capture.
            Assert.Equal(new SoundMode(SoundChannels.Mono, 48000), received[1].Mode);
            Assert.Equal(4, received[1].DataLength / received[1].Mode.BytesPerChannel);
            Assert.Equal(received[1].LeftPeakLevel, received[1].RightPeakLevel);
        }
    }
}
