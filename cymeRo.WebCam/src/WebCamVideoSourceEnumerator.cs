using System;
using System.Collections.Generic;
using System.Linq;
using cytaRia;
using cymeRo.Base.VideoSource;
using DirectShowLib;
using zensaNix;

namespace cymeRo.WebCam
{
    /// <summary>
    /// Lists the DirectShow video input devices, keeping one WebCamVideoSource per device path across
    /// rescans. All sources run their COM work on the enumerator's one dispatcher thread.
    /// </summary>
    internal sealed class WebCamVideoSourceEnumerator : IWebCamVideoSourceEnumerator
    {
        // USB identifiers as they stand in a device path: the Kinect v2 (as in cymeRo.Kinect2) and
        // Orbbec, the maker of the Astra.
        private const string Kinect2UsbId1 = "vid_045e&pid_02c4";
        private const string Kinect2UsbId2 = "vid_045e&pid_02d8";
        private const string OrbbecUsbVendorId = "vid_2bc5";
        private const string ModelCodeOfXtion2 = "Xtion";
        private const string CompositeInterfaceIdPart = "&mi_";
        private const string MonikerPrefix = "@device:pnp:";

        public bool IsDisposed => isDisposed;

        /// <summary>
        /// Devices seen before are renewed, new paths get a new source. The PS3 Eye is left out: its
        /// own provider serves it.
        /// </summary>
        public IEnumerable<IVideoSource> Enumerate()
        {
            lock (syncObj)
            {
                if (isDisposed)
                    throw new ObjectDisposedException(trace.Name);

                trace.Information("Enumerating");

                var result = new List<IVideoSource>();
                foreach (var dsDevice in DsDevice.GetDevicesOfCat(FilterCategory.VideoInputDevice))
                {
                    if (dsDevice.Name.StartsWith(WebCamVideoSource.ModelPrefixOfAlexPopovichPsEyeCam, StringComparison.InvariantCultureIgnoreCase))
                    {
                        dsDevice.Dispose();
                        continue;
                    }

                    var devicePath = dsDevice.DevicePath;
                    if (sourcesMap.TryGetValue(devicePath, out var source))
                    {
                        source.TryToRenewIfNeeded(dsDevice);
                    }
                    else
                    {
                        source = new WebCamVideoSource(dsDevice, dispatcherThread, false);
                        sourcesMap[devicePath] = source;
                    }

                    result.Add(source);
                    trace.Information("Camera '{0}' added", devicePath);
                }

                trace.Information("Finished enumerating");
                return result;
            }
        }

        public bool IsThereKinect2WebCam => AnyDevice(d => Contains(d.DevicePath, Kinect2UsbId1) || Contains(d.DevicePath, Kinect2UsbId2));

        public bool IsThereXtion2WebCam => AnyDevice(d => Contains(d.Name, ModelCodeOfXtion2));

        /// <summary>
        /// The Astra's colour camera is an Orbbec webcam behind the same USB hub as its depth sensor.
        /// The caller owns the new source; null when no such webcam is present.
        /// </summary>
        public IVideoSource CreateAstraVideoSource(string astraDepthSensorDevicePath)
        {
            lock (syncObj)
            {
                if (isDisposed)
                    throw new ObjectDisposedException(trace.Name);

                trace.Information("CreateAstraVideoSource(\"{0}\")", astraDepthSensorDevicePath);

                WebCamVideoSource result = null;
                string astraHubId = null;
                foreach (var dsDevice in DsDevice.GetDevicesOfCat(FilterCategory.VideoInputDevice))
                {
                    if (result == null && Contains(dsDevice.DevicePath, OrbbecUsbVendorId))
                    {
                        astraHubId = astraHubId ?? GetUsbHubId(astraDepthSensorDevicePath);
                        if (astraHubId != null && string.Equals(astraHubId, GetUsbHubId(dsDevice.DevicePath.Replace(MonikerPrefix, string.Empty)), StringComparison.OrdinalIgnoreCase))
                        {
                            result = new WebCamVideoSource(dsDevice, dispatcherThread, true);
                            continue;
                        }
                    }

                    dsDevice.Dispose();
                }

                trace.Information("CreateAstraVideoSource: {0}", result != null ? result.DevicePath : "none");
                return result;
            }
        }

        /// <summary>
        /// Sources are disposed before the dispatcher thread they use; a source handed out by
        /// CreateAstraVideoSource then disposes itself on its caller's thread.
        /// </summary>
        public void Dispose()
        {
            lock (syncObj)
            {
                trace.Information("Disposing");

                foreach (var source in sourcesMap.Values)
                {
                    source.Dispose();
                }
                sourcesMap.Clear();
                dispatcherThread.Dispose();

                trace.Information("Disposed");

                isDisposed = true;
            }
        }

        private static bool AnyDevice(Func<DsDevice, bool> predicate)
        {
            var dsDevices = DsDevice.GetDevicesOfCat(FilterCategory.VideoInputDevice);
            var res = dsDevices.Any(predicate);
            foreach (var dsDevice in dsDevices)
            {
                dsDevice.Dispose();
            }
            return res;
        }

        private static bool Contains(string text, string part)
        {
            return text != null && text.IndexOf(part, StringComparison.InvariantCultureIgnoreCase) >= 0;
        }

        /// <summary>
        /// The device ID of the USB hub above a device interface path; an interface of a composite
        /// device (MI_xx) is first taken up to its device. Null when the device tree lacks the path.
        /// </summary>
        private static string GetUsbHubId(string devicePath)
        {
            var node = CmDeviceNode.FromDevicePath(devicePath);
            while (node != null && Contains(node.DeviceId, CompositeInterfaceIdPart))
            {
                node = node.Parent;
            }
            return node?.Parent?.DeviceId;
        }

        /// <summary>
        /// Volatile so IsDisposed can be read without taking the lock.
        /// </summary>
        private volatile bool isDisposed;

        private readonly object syncObj = new object();
        private readonly IDictionary<string, WebCamVideoSource> sourcesMap = new Dictionary<string, WebCamVideoSource>();
        private readonly DispatcherThread dispatcherThread = new DispatcherThread();

        private static readonly TraceWriter trace = new TraceWriter(typeof(WebCamVideoSourceEnumerator));
    }
}
