using System;
using System.Collections.Generic;
using System.Linq;
using Intel.RealSense;
using cytaRia;
using cymeRo.Base.VideoSource;

namespace cymeRo.RealSense2 {
	/// <summary>
	/// Enumerator of video sources from the RealSense2 SDK.
	/// </summary>
	internal sealed class RealSense2VideoSourceEnumerator: IVideoSourceEnumerator, IDisposable {
		/// <summary>
		/// Initializes the instance.
		/// </summary>
		/// <exception cref="ApplicationException">If the enumerator cannot be initialized.</exception>
		public RealSense2VideoSourceEnumerator() {
			// Context creation and event subscription share one try block, so a failure in either
			// surfaces as a single ApplicationException carrying the localized message; the
			// original exception only reaches the trace.
			try {
				context = CreateContext();
				context.OnDevicesChanged += Context_OnDevicesChanged;
			} catch(Exception x) {
				trace.Warning(x, "Error creating RealSense context.");
				// Provide a user-friendly error message
				throw new ApplicationException(Properties.Resources.ProviderStatusInitializationFailed);
			}
		}


		/// <summary>
		/// Gets called when a RealSense device is connected or disconnected.
		/// </summary>
		private void Context_OnDevicesChanged(DeviceList removed, DeviceList added) {
			trace.Information("OnDevicesChanged");
			// The added and removed lists from the event are not used; the device list is queried
			// again so marking works against the full current set. Null means no devices, so every
			// known source is marked.
			DeviceList configuredList = GetActualDeviceList();

			// Mark disconnected sources
			MarkDisconnectedSources(configuredList);
		}

		/// <summary>
		/// Creates RealSense context (includes device enumeration).
		/// </summary>
		/// <exception cref="Exception">There was an error while creating the context.</exception>
		private static Context CreateContext() {
			var result = new Context();
			trace.Information("Created context: version=" + result.Version);

			return result;
		}


		/// <summary>
		/// Releases unmanaged resources.
		/// </summary>
		public void Dispose() {
			// Safe to call twice: the second call finds isDisposed set and does nothing.
			if(!isDisposed) {
				// Dispose of already created objects
				foreach(var source in sources) {
					source.Dispose();
				}
				sources.Clear();

				// Unsubscribe from events
				context.OnDevicesChanged -= Context_OnDevicesChanged;

				isDisposed = true;
			}
		}

		
		/// <summary>
		/// Gets the value indicating whether the object is disposed.
		/// </summary>
		public bool IsDisposed => isDisposed;

		/// <summary>
		/// Gets the list of available video source.
		/// </summary>
		/// <exception cref="ObjectDisposedException">Instance is already disposed</exception>
		/// <remarks>If a new device is found then new IRealSenseVideoSource is created.
		/// If a device was disconnected and re-connected - new IRealSenseVideoSource is created.
		/// If a device is still connected - the same IRealSenseVideoSource can be returned several times.
		/// If error occurred while reading could not be enumerated - it can be omitted from result.</remarks>
		public IEnumerable<IVideoSource> Enumerate() {
			// Enumerate is the only public member that checks disposal; after Dispose the sources
			// list is empty.
			if(isDisposed) {
				throw new ObjectDisposedException(trace.Name);
			}

			trace.Information("Enumerating");
			// Order matters: disconnected sources are marked first, then sources in Error are
			// removed, and only then are new devices added. A reconnected device has no live match
			// left by then, so it gets a new source.
			DeviceList configuredList = GetActualDeviceList();

			// Mark disconnected sources
			MarkDisconnectedSources(configuredList);

			// Mark devices in Error state so they can be removed
			RemoveSourcesInErrorState();

			// Add newly connected sources
			if(configuredList != null) { 	// There are some devices
				AddNewlyConnectedSources(configuredList);
			}
			trace.Information($"Enumerated: Count={sources.Count}");

			// This returns a lazy cast view over the live list, so a later Enumerate or Dispose
			// changes what a caller that keeps the sequence will see.
			return sources.Cast<IVideoSource>();
		}

		/// <summary>
		/// Removes the sources from list of available if their status is 'Error'.
		/// </summary>
		private void RemoveSourcesInErrorState() {
			// Iterating backwards keeps the remaining indexes valid while RemoveAt shifts the
			// later items down.
			for(var i = sources.Count - 1; i >= 0; i--) {
				if(sources[i].Status == VideoSourceStatus.Error) {
					trace.Information($"Removing of source with DevicePath={sources[i].DevicePath} because it's in Error state");
					sources[i].Dispose();
					sources.RemoveAt(i);
				}
			}
		}

		/// <summary>
		/// Gets the collection of available devices.
		/// </summary>
		/// <returns>List of devices or null.</returns>
		private DeviceList GetActualDeviceList() {
			DeviceList result;
			try {
				// Get the list of RealSense devices
				result = context.QueryDevices(false);
			} catch(Exception x) {
				trace.Warning(x, "Error enumerating devices");
				return null;
			}

			// An empty list is turned into null so callers handle "no devices" and "query failed"
			// the same way.
			if(result.Count == 0) {
				trace.Information("Empty device list");
				return null;
			}

			return result;
		}

		/// <summary>
		/// Marks RealSense2 sources that are no longer connected.
		/// </summary>
		/// <param name="devices">Current devices list.</param>
		private void MarkDisconnectedSources(DeviceList devices) {
			// Sources are only marked here, never removed; they stay in the list until their
			// status becomes Error.
			for(int i = sources.Count - 1; i >= 0; i--) {
				var source = sources[i];

				bool foundMatchingDevice = false;
				// Check if there is a known device that corresponds to each known source
				if(devices != null) {
					for(int j = 0; j < devices.Count; j++) {
						// A comparison failure is treated as no match for that device, so a source
						// whose every comparison throws ends up marked as disconnected.
						try {
							if(Utils.IsSameDevice(devices[j], source.Device)) {
								foundMatchingDevice = true;
								break;
							}
						} catch(Exception x) {
							trace.Information(x, "Error while comparing devices");
						}
					}
				}

				// If the device exists - continue
				if(foundMatchingDevice) {
					continue;
				}

				// The device isn't known - mark it as disconnected
				source.MarkAsDisconnected();
				trace.Information(
					$"Source with DevicePath={source.DevicePath} was marked as disconnected");
			} // For each known source
		}

		/// <summary>
		/// Adds RealSenseDevice that are not in the list of available.
		/// </summary>
		/// <param name="devices">List of existing devices.</param>
		private void AddNewlyConnectedSources(DeviceList devices) {
			// Create sources for all available devices
			for(var i = 0; i < devices.Count; i++) {
				// Get the device, skip it if there is an error
				Device foundDevice;
				string deviceName, devicePath;
				bool sourceExists;
				// Any failure while reading one device's info skips only that device; the loop
				// carries on with the rest.
				try {
					foundDevice = devices[i];
					deviceName = foundDevice.Info[CameraInfo.Name];
					devicePath = Utils.GetDevicePath(foundDevice);
					// Check if we know about this device
					sourceExists = sources.Any(s => Utils.IsSameDevice(s.Device, foundDevice));
				} catch(Exception x) {
					trace.Warning(x, $"Error getting information about device #{i}");
					continue;
				}

				// If this device is known - skip it
				if(sourceExists) {
					continue;
				}

				// We need only Intel cameras
				if(deviceName?.Contains("Intel") != true) {
					continue;
				}

				// Device should have path
				if(string.IsNullOrEmpty(devicePath)) {
					continue;
				}

				// Create the source
				RealSense2VideoSource newSource;
				try {
					// The shared context is passed to each source; Dispose does not dispose the
					// context itself, only the sources and the event subscription.
					newSource = new RealSense2VideoSource(context, foundDevice);
				} catch(Exception x) {
					trace.Warning(x, $"Error creating source for DevicePath={devicePath}");
					continue;
				}
				sources.Add(newSource);
				trace.Information("Found new source with DevicePath=" + devicePath);
			} // For each device
		}


		/// <summary> Object for printing trace information. </summary>
		private static readonly TraceWriter trace = new TraceWriter(typeof(RealSense2VideoSourceEnumerator));

		private readonly Context context;
		private volatile bool isDisposed;
		private readonly List<RealSense2VideoSource> sources = new List<RealSense2VideoSource>();
	}
}
