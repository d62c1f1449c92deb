/*
 * Creates audio playback streams for a selectable output device and lists output device names
 * through NAudio's WaveOut. One DispatcherThread is shared by the name query and by every playback
 * device created here. The device index is read when a stream is created, so changing it affects
 * only streams created afterwards.
 */
using System;
using NAudio.Wave;

internal sealed class AudioDeviceSource : IFilterFactory, IDisposable {
    /// <summary>
    /// Volatile so an index set on one thread is seen by the Create methods running on another.
    /// </summary>
    private volatile int currentDevice;
    private readonly DispatcherThread locker = new DispatcherThread();

    public AudioDeviceSource() {
    }

    public void Dispose() {
        locker.Dispose();
    }

    public string[] GetDeviceNames() {
        string[] DeviceNamesImpl() {
            int count = WaveOut.DeviceCount;
            string[] devices = new string[count];
            for (int deviceIndex = 0; deviceIndex < count; deviceIndex++)
                devices[deviceIndex] = WaveOut.GetCapabilities(deviceIndex).ProductName;
            return devices;
        }
        string[] names = new string[0];
        // Device enumeration is run through the shared dispatcher thread rather than on the
        // caller's thread.
        locker.RunSync(() => names = DeviceNamesImpl());
        return names;
    }

    public int GetDeviceIndex() {
        return currentDevice;
    }

    public void SetDeviceIndex(int value) {
        currentDevice = value;
    }

    public IAudioStream CreateSmoother(int sampleCount, int channelCount, int bytesPerSample) {
        RingAudioBuffer waveBuffer = new RingAudioBuffer(sampleCount, channelCount, bytesPerSample, false);
        return new AudioPlaybackDevice(currentDevice, waveBuffer, locker);
    }

    public IAudioStream CreateResampler(int sampleCount, int channelCount, int bytesPerSample) {
        // The only difference from CreateSmoother is the last RingAudioBuffer argument, true here
        // and false there.
        RingAudioBuffer waveBuffer = new RingAudioBuffer(sampleCount, channelCount, bytesPerSample, true);
        return new AudioPlaybackDevice(currentDevice, waveBuffer, locker);
    }
}
