/*
 * Tracks Kinect sensors and hands out one KinectVideoSource per connected sensor, reusing the same
 * instance across calls to Enumerate. A single dispatcher thread is shared by the enumerator and
 * every source it creates. SDK status-change events are routed under the same lock to the source
 * for the affected sensor. Dispose unsubscribes, disposes the cached sources and then the
 * dispatcher thread.
 */
using System;
using System.Collections.Generic;
using cytaRia;
using cymeRo.Base.VideoSource;
using zensaNix;
using Microsoft.Kinect;

namespace cymeRo.KinectSdk
{
  internal sealed class KinectVideoSourceEnumerator : IVideoSourceEnumerator
  {
    private static readonly TraceWriter trace = new TraceWriter(typeof(KinectVideoSourceEnumerator));

    /// <summary>
    /// Volatile so IsDisposed can be read without taking syncObj.
    /// </summary>
    private volatile bool isDisposed;
    private readonly object syncObj = new object();
    private readonly IDictionary<KinectSensor, KinectVideoSource> sensorToSourceMap = new Dictionary<KinectSensor, KinectVideoSource>();
    private readonly DispatcherThread dispatcherThread = new DispatcherThread();

    public KinectVideoSourceEnumerator()
    {
      KinectSensor.KinectSensors.StatusChanged += OnStatusChanged;
    }

    public IEnumerable<IVideoSource> Enumerate()
    {
      lock (syncObj)
      {
        if (isDisposed) throw new ObjectDisposedException(trace.Name);

        trace.Information("Enumerating");

        var newSources = new List<IVideoSource>();

        KinectSensorCollection sensors = null;
        // The sensor collection is fetched through the same dispatcher thread that is handed to
        // each source.
        dispatcherThread.Invoke(() => sensors = KinectSensor.KinectSensors);

        foreach (var sensor in sensors)
        {
          // Disconnected sensors are skipped, but a source created for them earlier stays cached
          // in the map.
          if (sensor.Status != KinectStatus.Disconnected)
          {
            if (!sensorToSourceMap.TryGetValue(sensor, out var source))
            {
              source = new KinectVideoSource(sensor, dispatcherThread);
              sensorToSourceMap[sensor] = source;
            }

            newSources.Add(source);
            trace.Information("Sensor '{0}' added", sensor.DeviceConnectionId);
          }
          else
          {
            trace.Warning("Sensor '{0}' is ignored due to status {1}", sensor.DeviceConnectionId, sensor.Status);
          }
        }

        trace.Information("Enumerated");

        return newSources;
      }
    }

    public void Dispose()
    {
      lock (syncObj)
      {
        trace.Information("Disposing");

        KinectSensor.KinectSensors.StatusChanged -= OnStatusChanged;

        foreach (var videoSource in sensorToSourceMap.Values) videoSource.Dispose();
        sensorToSourceMap.Clear();

        // The owned dispatcher thread is released once no source uses it.
        dispatcherThread.Dispose();

        trace.Information("Disposed");

        // Set only after cleanup, so any Enumerate call queued on the lock behind Dispose throws
        // ObjectDisposedException.
        isDisposed = true;
      }
    }

    public bool IsDisposed => isDisposed;

    private void OnStatusChanged(object sender, StatusChangedEventArgs e)
    {
      lock (syncObj)
      {
        // Events for sensors that have not been enumerated yet are dropped.
        if (sensorToSourceMap.TryGetValue(e.Sensor, out var source)) source.OnSensorStatusChanged(sender, e);
      }
    }
  }
}
