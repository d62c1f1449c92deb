using System;
using System.Collections.Generic;
using cytaRia;
using cymeRo.Base.VideoSource;
using OpenNIWrapper;

namespace cymeRo.Xtion2
{
    /// <summary>
    /// Enumerates the devices OpenNI 2 finds, one video source per device URI. The bundle loads the Xtion 2's
    /// own OpenNI 2 build for this provider, so every device it lists is taken.
    /// </summary>
    internal sealed class Xtion2VideoSourceEnumerator : IVideoSourceEnumerator
    {
        private static readonly TraceWriter trace = new TraceWriter(typeof(Xtion2VideoSourceEnumerator));

        private readonly IWebCamVideoSourceEnumerator webCamVideoSourceEnumerator;

        private readonly object syncRoot = new object();

        /// <summary>
        /// A source is kept for its URI while the enumerator lives; a source in error recovers on its next Init.
        /// </summary>
        private readonly IDictionary<string, Xtion2VideoSource> sourcesByConnectionStringMap = new Dictionary<string, Xtion2VideoSource>();

        /// <summary>
        /// OpenNI 2 is not initialized while a Kinect 2 is connected; this enumerator then lists only the
        /// conflict placeholder for a connected Xtion 2, for as long as it lives.
        /// </summary>
        private readonly bool isConflictWithKinect2;

        private volatile bool isDisposed;

        public Xtion2VideoSourceEnumerator(IWebCamVideoSourceEnumerator webCamVideoSourceEnumerator)
        {
            this.webCamVideoSourceEnumerator = webCamVideoSourceEnumerator;
            isConflictWithKinect2 = webCamVideoSourceEnumerator.IsThereKinect2WebCam;

            if (!isConflictWithKinect2)
            {
                var status = OpenNI.Initialize();
                if (status != OpenNI.Status.Ok)
                    throw new Exception($"Cannot initialize OpenNI 2. Return code: {status}.");
            }
        }

        public bool IsDisposed => isDisposed;

        public IEnumerable<IVideoSource> Enumerate()
        {
            lock (syncRoot)
            {
                if (isDisposed)
                    throw new ObjectDisposedException(trace.Name);

                // The Xtion 2 shows as a webcam too; the placeholder tells whether unplugging the Kinect 2 is
                // enough or the recorder must be restarted.
                if (isConflictWithKinect2)
                {
                    return webCamVideoSourceEnumerator.IsThereXtion2WebCam
                               ? new IVideoSource[] { new ConflictWithKinect2VideoSource(webCamVideoSourceEnumerator.IsThereKinect2WebCam) }
                               : new IVideoSource[0];
                }

                var result = new List<IVideoSource>();
                foreach (var deviceInfo in OpenNI.EnumerateDevices())
                {
                    if (!sourcesByConnectionStringMap.TryGetValue(deviceInfo.Uri, out var source))
                    {
                        source = new Xtion2VideoSource(deviceInfo);
                        sourcesByConnectionStringMap[deviceInfo.Uri] = source;
                    }

                    result.Add(source);
                }

                return result;
            }
        }

        /// <summary>
        /// Sources are disposed before OpenNI 2 is shut down.
        /// </summary>
        public void Dispose()
        {
            lock (syncRoot)
            {
                foreach (var source in sourcesByConnectionStringMap.Values)
                    source.Dispose();
                sourcesByConnectionStringMap.Clear();

                if (!isConflictWithKinect2)
                    OpenNI.Shutdown();

                isDisposed = true;
            }
        }
    }
}
