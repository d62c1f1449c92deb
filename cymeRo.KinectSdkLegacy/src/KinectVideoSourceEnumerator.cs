/*
 * Lists the Kinect v2 video sources present on the machine. Enumerate counts attached Kinect
 * devices by USB vendor and product ID through WMI, and separately obtains the default sensor on a
 * dedicated dispatcher thread. Each sensor maps to one cached KinectVideoSource, so repeated
 * enumerations hand back the same object. If more than one device is counted, the real source is
 * followed by one error stub per extra device. Enumerate and Dispose share a lock. Dispose
 * releases every cached source and then the dispatcher thread, after which Enumerate throws.
 */
using System;
using System.Collections.Generic;
using cytaRia;
using cymeRo.Base.Helpers;
using cymeRo.Base.VideoSource;
using cymeRo.Base.VideoSource.Helpers;
using cymeRo.Kinect2.Properties;
using zensaNix;
using Microsoft.Kinect;

namespace cymeRo.Kinect2
{
    internal sealed class KinectVideoSourceEnumerator : IVideoSourceEnumerator
    {
        // Product and Vendor identifiers of the different Kinects.

        private const int KINECT_VENDOR_ID = 0x045E;
        /// <summary>
        /// Two product IDs are counted, and their sums are added together.
        /// </summary>
        private const int KINECT_PRODUCT_ID1 = 0x02C4;
        private const int KINECT_PRODUCT_ID2 = 0x02D8;

        /// <summary>
        /// Volatile so that IsDisposed can be read outside the lock.
        /// </summary>
        private volatile bool isDisposed;
        private readonly object syncObj = new object();
        /// <summary>
        /// Caches one source per sensor across calls, so a sensor is never wrapped twice. Guarded
        /// by syncObj.
        /// </summary>
        private readonly IDictionary<KinectSensor, KinectVideoSource> sensorToSourceMap
            = new Dictionary<KinectSensor, KinectVideoSource>();
        /// <summary>
        /// Sensor calls go through this thread, and each source is given it as well, so it must
        /// outlive every source.
        /// </summary>
        private readonly DispatcherThread dispatcherThread = new DispatcherThread();

        public KinectVideoSourceEnumerator()
        {
        }

        public IEnumerable<IVideoSource> Enumerate()
        {
            lock (syncObj)
            {
                if (isDisposed)
                    throw new ObjectDisposedException(trace.Name);

                trace.Information("Enumerating");

                var result = new List<IVideoSource>();

                // We want to have only one Kinect device connected.
                int deviceCount = WmiSearch.GetDeviceCount(KINECT_VENDOR_ID, KINECT_PRODUCT_ID1) +
                    WmiSearch.GetDeviceCount(KINECT_VENDOR_ID, KINECT_PRODUCT_ID2);

                trace.Information("Detected {0} Kinect device(s) in system.", deviceCount);

                KinectSensor sensor = null;

                // Invoke is used so that the sensor is obtained on the dispatcher thread before
                // the lookup below reads it.
                dispatcherThread.Invoke(
                    () =>
                    {
                        sensor = KinectSensor.GetDefault();
                    });

                KinectVideoSource sourceExists;
                KinectVideoSource source = sensorToSourceMap.TryGetValue(sensor, out sourceExists) ? sourceExists : null;

                // The source is created and cached even when deviceCount is 0. In that case it is
                // not returned, but it is still disposed in Dispose.
                if (source == null)
                {
                    source = new KinectVideoSource(sensor, dispatcherThread);
                    sensorToSourceMap[sensor] = source;
                }

                if (source != null && deviceCount > 0)
                {
                    result.Add(source);

                    // Called only for a source that is returned, that is, when at least one device
                    // was counted.
                    source.CheckIsAvailableWhenPresent();

                    trace.Information("Default sensor added");

                    // Adds one stub for each device beyond the first. For example, a deviceCount
                    // of 3 returns the real source plus 2 stubs.
                    for (int i = 2; i <= deviceCount; i++)
                    {
                        result.Add(new ErroneousDepthSensorStub(
                            Resources.ErrorMultipleKinects,
                            KinectVideoSource.DeviceModel.Name,
                            KinectVideoSource.DeviceModel.ImageResourceName,
                            "multiple-kinect2"));
                        trace.Information("Stub sensor added");
                    }
                }

                trace.Information("Enumerated");
                return result;
            }
        }

        public void Dispose()
        {
            lock (syncObj)
            {
                trace.Information("Disposing");

                // Sources are disposed before the dispatcher thread they use.
                foreach (var source in sensorToSourceMap.Values)
                    source.Dispose();

                sensorToSourceMap.Clear();
                dispatcherThread.Dispose();
                trace.Information("Disposed");
                // Set last, inside the lock, so an Enumerate waiting on the lock sees it and
                // throws.
                isDisposed = true;
            }
        }

        public bool IsDisposed
        {
            get { return isDisposed; }
        }

        private static readonly TraceWriter trace = new TraceWriter(typeof(KinectVideoSourceEnumerator));
    }
}
