/*
 * Lists the WaveOut playback devices and opens audio players on the device chosen through
 * SetPosition. Device queries run through a private DispatcherThread, and every player this object
 * creates is handed that same thread, so NAudio calls for all of them go through one queue. The
 * chosen device number is read once, when a stream is opened. Disposing the source disposes the
 * shared queue that its players were given.
 */
using NAudio.Wave;
using System;
using zensaNix;

sealed class AudioOutputSource : IStreamFactory, IDisposable
{
    /// <summary>
    /// Volatile, so a device chosen on one thread is seen by a stream opened on another; players
    /// already open keep the number they were created with.
    /// </summary>
    volatile int deviceNumber;
    readonly DispatcherThread dispatchQueue = new DispatcherThread();

    public void Dispose()
    {
        dispatchQueue.Dispose();
    }

    public string[] Devices
    {
        get
        {
            // Starts as an empty array so the getter returns an array, not null, if the delegate
            // never assigns one.
            var devices = new string[0];
            dispatchQueue.Invoke(() =>
            {
                // WaveOut devices are numbered 0 to DeviceCount - 1, so array index i is the
                // device number SetPosition expects.
                var n = WaveOut.DeviceCount;
                devices = new string[n];
                for (var i = 0; i < n; ++i)
                    devices[i] = WaveOut.GetCapabilities(i).ProductName;
            });
            return devices;
        }
    }

    public int GetPosition()
    {
        return deviceNumber;
    }

    public void SetPosition(int value)
    {
        deviceNumber = value;
    }

    public IAudioSource OpenStream(int width, int height, int frequency)
    {
        // OpenStream and CreateStream differ only in the last flag given to
        // RingBufferWaveProvider.
        var provider = new RingBufferWaveProvider(width, height, frequency, false);
        return new AudioPlayer(deviceNumber, provider, dispatchQueue);
    }

    public IAudioSource CreateStream(int width, int height, int frequency)
    {
        var provider = new RingBufferWaveProvider(width, height, frequency, true);
        return new AudioPlayer(deviceNumber, provider, dispatchQueue);
    }
}
