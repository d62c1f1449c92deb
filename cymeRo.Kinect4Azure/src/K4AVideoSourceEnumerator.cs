/*
 * Keeps a list of K4AVideoSource objects, one per device index, and brings it in line with the
 * SDK's installed device count on each Enumerate call. The constructor sets the SDK trace level,
 * then builds a Transformation from a dummy calibration and disposes it at once. Enumerate
 * refreshes every cached source, then drops sources in error status, adds new ones or recreates
 * all of them, and returns a copy. Enumerate and Dispose lock the same list, so they never run
 * together.
 */
using cytaRia;
using cymeRo.Base.VideoSource;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace cymeRo.Kinect4Azure {
    sealed class K4AVideoSourceEnumerator : IVideoSourceEnumerator {
        private static readonly TraceWriter trace = new TraceWriter(typeof(K4AVideoSourceEnumerator));

        /// <summary>
        /// Set before Dispose takes the lock, so IsDisposed reads true even while disposal is still
        /// waiting on an Enumerate call.
        /// </summary>
        private volatile bool isDisposed;

        public K4AVideoSourceEnumerator() {
            videoSources = new List<K4AVideoSource>();
            K4AdotNet.Sdk.TraceLevel = TraceLevel.Warning;
            K4AdotNet.Sensor.Calibration dummyCalibration;
            K4AdotNet.Sensor.Calibration.CreateDummy(K4AdotNet.Sensor.DepthMode.NarrowViewUnbinned, K4AdotNet.Sensor.ColorResolution.R720p, out dummyCalibration);
            using (var dummyTransform = new K4AdotNet.Sensor.Transformation(dummyCalibration)) { }
        }
        private readonly List<K4AVideoSource> videoSources;

        public bool IsDisposed { get => isDisposed; }

        public void Dispose() {
            isDisposed = true;
            lock (videoSources) {
                trace.Information("Disposing...");
                videoSources.ForEach(vs => vs.Dispose());
                videoSources.Clear();
                trace.Information("Disposed");
            }
        }

        public IEnumerable<IVideoSource> Enumerate() {
            trace.Information("Enumerating...");
            var installedCount = K4AdotNet.Sensor.Device.InstalledCount;
            trace.Information($"installedCount = {installedCount}");

            lock (videoSources) {
                trace.Information("refreshing of device statuses");
                videoSources.ForEach(vs => vs.Refresh());
                var oldErrorCount = videoSources.Count(vs => vs.Status == VideoSourceStatus.Error);
                trace.Information($"old video sources = {videoSources.Count}, old video sources in error status = {oldErrorCount}");
                // When the count matches and no source is in error, the cached list is returned
                // unchanged.
                if (videoSources.Count != installedCount || oldErrorCount != 0) {
                    // Removing the errored sources leaves exactly the installed count, e.g. 3
                    // cached, 1 in error and 2 installed.
                    if (videoSources.Count - oldErrorCount == installedCount) {
                        trace.Information("removing devices in error status");
                        // Walks backwards so RemoveAt does not shift entries that have not been
                        // checked yet.
                        for (var i = videoSources.Count - 1; i >= 0; i--) {
                            var vs = videoSources[i];
                            if (vs.Status == VideoSourceStatus.Error) {
                                videoSources.RemoveAt(i);
                                vs.Dispose();
                            }
                        }
                    }
                    else if (videoSources.Count < installedCount && oldErrorCount == 0) {
                        trace.Information("adding new devices");
                        // Stops as soon as the list reaches the installed count, even if device
                        // indices remain.
                        for (var i = 0; i < installedCount && videoSources.Count < installedCount; i++) {
                            var newVideoSource = new K4AVideoSource(i);
                            // With 1 cached and 2 installed: at i=0 a working source is inserted
                            // at position 0, which fills the list and ends the loop. A source in
                            // error at i=0 is disposed because 0 differs from the count of 1, and
                            // at i=1 the source is inserted whatever its status.
                            if (newVideoSource.Status != VideoSourceStatus.Error || i == videoSources.Count) {
                                videoSources.Insert(i, newVideoSource);
                            } else {
                                newVideoSource.Dispose();
                            }
                        }
                    }
                    else {
                        // Covers all remaining cases, such as more sources cached than installed,
                        // or errors that do not account for the difference.
                        trace.Information($"recreation of all devices");
                        videoSources.ForEach(vs => vs.Dispose());
                        videoSources.Clear();
                        for (var i = 0; i < installedCount; i++) {
                            videoSources.Add(new K4AVideoSource(i));
                        }
                    }
                }
                
                trace.Information($"Enumerated: {videoSources.Count} video sources.");
                // Returns a copy, so later changes to the list made under the lock do not reach
                // callers.
                return videoSources.ToArray();
            }            
        }
    }
}
