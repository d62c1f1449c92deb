/*
 * Creates sound playback engines for the selected output device and lists the available devices.
 * Each provider has one dispatcher thread, which runs device enumeration and is handed to every
 * engine the provider creates, so all their WaveOutEvent calls share that thread.
 */
namespace ellaZa.WpfTools
{
    using ellaZa.Player;

    using NAudio.Wave;

    public class SoundPlaybackProvider : ISoundPlaybackProvider
    {
        private readonly DispatcherThread dispatcherThread = new DispatcherThread();

        /// <summary>
        /// Read only when an engine is created, so changing it later leaves existing engines on
        /// their device; indexes follow the order of Devices.
        /// </summary>
        private volatile int deviceIndex = 0;

        public string[] Devices
        {
            get
            {
                var res = new string[0];
                dispatcherThread.Invoke(new System.Action(() =>
                    {
                        int deviceCount = WaveOut.DeviceCount;
                        res = new string[deviceCount];
                        for (int i = 0; i < deviceCount; i++)
                        {
                            res[i] = WaveOut.GetCapabilities(i).ProductName;
                        }
                    }));
                return res;
            }
        }

        public int DeviceIndex
        {
            get { return deviceIndex; }
            set { deviceIndex = value; }
        }

        public ISoundPlaybackEngine CreateEngineForward(int frequencyHz, int bytesPerChannel, int channels)
        {
            var waveProvider = new WaveProvider(frequencyHz, bytesPerChannel, channels, false);
            var engine = new SoundPlaybackEngine(deviceIndex, waveProvider, dispatcherThread);
            return engine;
        }

        public ISoundPlaybackEngine CreateEngineBackward(int frequencyHz, int bytesPerChannel, int channels)
        {
            // true makes the WaveProvider store each pushed portion with its frames in reverse
            // order.
            var waveProvider = new WaveProvider(frequencyHz, bytesPerChannel, channels, true);
            var engine = new SoundPlaybackEngine(deviceIndex, waveProvider, dispatcherThread);
            return engine;
        }
    }
}
