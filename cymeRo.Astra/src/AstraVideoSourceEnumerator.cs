using System;
using System.Collections.Generic;
using System.Linq;
using cytaRia;
using cymeRo.Astra.Properties;
using cymeRo.Base.VideoSource;
using OpenNIWrapper;

namespace cymeRo.Astra
{
    /// <summary>
    /// Class encapsulating a logic for enumeration of compatible video sources
    /// </summary>
    internal sealed class AstraVideoSourceEnumerator : IVideoSourceEnumerator
    {
        private static readonly TraceWriter trace = new TraceWriter(typeof(AstraVideoSourceEnumerator));

        /// <summary>
        /// Access to webcam
        /// </summary>
        private readonly IWebCamVideoSourceEnumerator webCamVideoSourceEnumerator;

        /// <summary>
        /// Object for synchronization of access to <see cref="sourcesByConnectionStringMap"/>
        /// </summary>
        private readonly object syncRoot = new object();

        /// <summary>
        /// All video sources created by this enumerator, mapped by their connection strings
        /// </summary>
        private readonly IDictionary<string, AstraVideoSource> sourcesByConnectionStringMap = new Dictionary<string, AstraVideoSource>();

        /// <summary>
        /// Indicates whether this instance has been disposed
        /// </summary>
        private volatile bool isDisposed;

        /// <summary>
        /// Initializes a new instance of <see cref="AstraVideoSourceEnumerator"/>
        /// </summary>
        /// <param name="webCamVideoSourceEnumerator">Access to webcam</param>
        public AstraVideoSourceEnumerator(IWebCamVideoSourceEnumerator webCamVideoSourceEnumerator)
        {
            // Refuses to start while a Kinect 2 webcam is present; the check runs before OpenNI is
            // initialized, so nothing needs releasing when it throws.
            if (webCamVideoSourceEnumerator.IsThereKinect2WebCam)
                throw new ApplicationException(Resources.ConflictWithConnectedKinect2);

            this.webCamVideoSourceEnumerator = webCamVideoSourceEnumerator;

            InitializeLibrary();
        }

        /// <summary>
        /// Without this attribute the .NET Framework does not deliver an AccessViolationException
        /// from native code to the catch below, and the process ends instead.
        /// </summary>
        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        private void InitializeLibrary()
        {
            try
            {
                var status = OpenNI.Initialize();
                if (status != OpenNI.Status.Ok)
                    throw new Exception($"Cannot initialize OpenNI 2. Return code: {status}.");
            }
            catch (System.AccessViolationException)
            {
                // An access violation inside OpenNI.Initialize is reported as a camera conflict
                // instead of ending the process.
                throw new Exception($"Probable conflict with another camera connected to this PC.");
            }
        }

        /// <summary>
        /// Shutdown failures are only traced, so Dispose always reaches the point where the
        /// instance is marked disposed.
        /// </summary>
        private void DeinitializeLibrary()
        {
            try
            {
                OpenNI.Shutdown();
            }
            catch (Exception error)
            {
                trace.Warning(error, "Cannot deinitialize library");
            }
        }

        /// <summary>
        /// Disposes this instance and releases all allocated resources
        /// </summary>
        public void Dispose()
        {
            // Sources are disposed before OpenNI is shut down, while the library they depend on is
            // still initialized.
            lock (syncRoot)
            {
                foreach (var source in sourcesByConnectionStringMap.Values)
                    source?.Dispose();
                sourcesByConnectionStringMap.Clear();

                DeinitializeLibrary();

                isDisposed = true;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance has been disposed
        /// </summary>
        public bool IsDisposed => isDisposed;

        /// <summary>
        /// Enumerates all compatible video sources currently connected to this machine
        /// </summary>
        /// <returns>Enumerated compatible video sources</returns>
        public IEnumerable<IVideoSource> Enumerate()
        {
            lock (syncRoot)
            {
                if (isDisposed)
                    throw new ObjectDisposedException(trace.Name);

                // First, check all already known sources, get rid of the disposed ones
                foreach (var connectionString in sourcesByConnectionStringMap.Keys.ToArray())
                {
                    var source = sourcesByConnectionStringMap[connectionString];
                    DestroyErroneousSource(ref source);
                    if (source == null)
                        sourcesByConnectionStringMap.Remove(connectionString);
                }

                // Then update the state of every connected source
                var actualSources = new List<AstraVideoSource>();
                // Only devices with this USB vendor ID are taken; a device whose URI is already
                // mapped keeps its existing source instance.
                var devices = OpenNI.EnumerateDevices();
                foreach (var deviceInfo in devices)
                {
                    if (deviceInfo.UsbVendorId == 0x2bc5)    // 0x2bc5 is Orbbec vendor ID
                    {
                        var connectionString = deviceInfo.Uri;
                        if (!sourcesByConnectionStringMap.TryGetValue(connectionString, out var source))
                        {
                            source = new AstraVideoSource(deviceInfo, webCamVideoSourceEnumerator);
                            // A newly created source that is already Error or Unknown
                            // is disposed and not returned.
                            DestroyErroneousSource(ref source);
                            if (source == null)
                                continue;
                        }

                        actualSources.Add(source);
                        sourcesByConnectionStringMap[connectionString] = source;
                    }
                }
                // Mapped sources whose device no longer appears stay in the map, but are not
                // returned; they are disposed together with the enumerator.
                return actualSources;
            }
        }

        /// <summary>
        /// Disposes the source and nulls the caller's reference when its status is Error
        /// or Unknown; a null source is left as is.
        /// </summary>
        private void DestroyErroneousSource(ref AstraVideoSource source)
        {
            if (source == null)
                return;

            if ((source.Status == VideoSourceStatus.Error) || (source.Status == VideoSourceStatus.Unknown))
            {
                source.Dispose();
                source = null;
            }
        }
    }
}
