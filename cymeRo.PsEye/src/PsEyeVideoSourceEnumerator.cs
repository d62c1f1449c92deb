/*
 * Finds PS Eye cameras through WinUSB by device interface GUID and keeps one PsEyeDevice per
 * device path across calls, renewing cached devices instead of recreating them. After each scan,
 * it groups the found cameras by USB controller and tells each camera how many cameras share its
 * controller, along with that controller's 1-based index. A lock keeps scanning and Dispose from
 * running at the same time. Dispose disposes every cached device, and any scan after it throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using cytaRia;
using cymeRo.Base.VideoSource;
using MadWizard.WinUSBNet;

namespace cymeRo.PsEye
{
  sealed class PsEyeVideoSourceEnumerator : IVideoSourceEnumerator
  {
    public PsEyeVideoSourceEnumerator()
    {
    } 

    public IEnumerable<IVideoSource> Enumerate()
    {
      lock (syncObj)
      {
        if(isDisposed)
        {
          throw new ObjectDisposedException(trace.Name);
        }

        trace.Information("Enumerating");

        var result = new List<PsEyeDevice>();
        foreach (var usbDevice in GetDevices())
        {
          PsEyeDevice psEyeDevice = null;
          // Cached devices that are missing from a scan stay in the map and are disposed only by
          // Dispose.
          if(devicesMap.TryGetValue(usbDevice.DevicePath, out psEyeDevice))
          {
            psEyeDevice.TryToRenewIfNeeded();
          }
          else
          {
            psEyeDevice = new PsEyeDevice(usbDevice);
            devicesMap[usbDevice.DevicePath] = psEyeDevice;
          }
          result.Add(psEyeDevice);
          trace.Information("Camera '{0}' added", psEyeDevice.DevicePath);
        }
        // GroupBy keeps the order in which keys are first seen: cameras on controllers A, A and B
        // give the two A devices (2, 1) and the B device (1, 2).
        int usbControllerIndex = 1;
        foreach(var devicesOnTheSameController in result.GroupBy(dev => dev.UsbControllerId))
        {
          var camerasCountOnTheSameController = devicesOnTheSameController.Count();
          foreach(var device in devicesOnTheSameController)
          {
            device.SetPsEyeCamerasCountOnTheSameUsbController(camerasCountOnTheSameController, usbControllerIndex);
          }
          ++usbControllerIndex;
        }

        trace.Information("Finished enumerating");

        return result;
      }
    }

    private static USBDeviceInfo[] GetDevices()
    {
      try
      {
        return USBDevice.GetDevices(PsEyeDevice.DeviceGuid);
      }
      catch(Exception ex)
      {
        trace.Warning(ex, "Error during PS Eye devices enumeration");
        // A failed lookup is logged and yields no cameras, so Enumerate returns an empty list
        // instead of throwing.
        return new USBDeviceInfo[0];
      }
    }

    public void Dispose()
    {
      lock (syncObj)
      {
        trace.Information("Disposing");

        foreach (var psEyeDevice in devicesMap.Values)
        {
          psEyeDevice.Dispose();
        }
        devicesMap.Clear();

        trace.Information("Disposed");

        isDisposed = true;
      }
    }

    public bool IsDisposed
    {
      get { return isDisposed; }
    }

    /// <summary>
    /// The field is volatile so that IsDisposed, which reads it without the lock, sees the write
    /// made inside Dispose.
    /// </summary>
    private volatile bool isDisposed = false;

    private readonly object syncObj = new object();
    private readonly IDictionary<string, PsEyeDevice> devicesMap = new Dictionary<string, PsEyeDevice>();

    private static readonly TraceWriter trace = new TraceWriter(typeof(PsEyeVideoSourceEnumerator));
  }
}
