/*
 * Wraps a Kinect sensor as a depth sensor video source whose primary channel is depth and whose
 * optional secondary channel is raw Bayer color. Init sizes unmanaged and managed buffers from the
 * chosen mode and starts the sensor. StartStreaming enables the SDK streams and sets isStreaming,
 * after which each frame event copies pixels into the unmanaged buffer, preprocesses them into a
 * reused managed array and raises PrimaryFrameReady or SecondaryFrameReady. syncRoot guards
 * lifecycle, status and the elevation angle, while depthSyncObj and colorSyncObj each guard one
 * channel's buffers. Sensor status changes are mapped onto the source status, and
 * UpdateCoordinateMapping builds coordinate tables tagged with the sensor's unique id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;

using zalleLixDepthSensorCalibration;
using cytaRia;
using zalleLixMath;
using cymeRo.Base;
using cymeRo.Base.Helpers;
using cymeRo.Base.VideoSource;
using cymeRo.Base.VideoSource.Helpers;
using cymeRo.KinectSdk.Properties;
using zensaNix;
using Microsoft.Kinect;

namespace cymeRo.KinectSdk
{
	class KinectVideoSource : IDepthSensor
	{
		private static string modelImageResourceNameForXbox = String.Format("/{0};component/Properties/kinect-xbox.jpg", typeof(KinectVideoSource).Assembly.GetName().Name);
		private static string modelImageResourceNameForWindows = String.Format("/{0};component/Properties/kinect-windows.jpg", typeof(KinectVideoSource).Assembly.GetName().Name);

		private readonly TraceWriter trace;
		/// <summary>
		/// Guards the depth buffers, so Init and Dispose cannot free or replace them while
		/// OnDepthFrameReady is copying into them.
		/// </summary>
		private readonly object depthSyncObj = new object();
		/// <summary>
		/// Guards the color buffers in the same way for OnColorFrameReady.
		/// </summary>
		private readonly object colorSyncObj = new object();
		/// <summary>
		/// Guards lifecycle calls, status transitions, mode, elevation angle and the coordinate
		/// tables. Frame handlers do not take it, so they do not wait on lifecycle calls.
		/// </summary>
		private readonly object syncRoot = new object();

		private readonly KinectSensor kinectSensor;
		private readonly DispatcherThread dispatcherThread;
		private readonly bool isForWindows;
		private readonly StatusAndErrorMessagePair<VideoSourceStatus> statusAndErrorMessagePair;

		/// <summary>
		/// Pixel count of the current depth mode. sensorDepthBuffer holds four bytes per pixel, and
		/// depthBuffer holds two bytes per pixel after preprocessing. For 640x480 that is 307200
		/// pixels, 1228800 unmanaged bytes and 614400 managed bytes.
		/// </summary>
		private int sensorDepthBufferLength;
		private IntPtr sensorDepthBuffer;
		private byte[] depthBuffer;
		/// <summary>
		/// Byte count of the raw color frame, one byte per pixel. It stays 0 and colorBuffer stays
		/// null when the mode has no secondary channel.
		/// </summary>
		private int sensorColorBufferLength;
		private IntPtr sensorColorBuffer;
		private byte[] colorBuffer;

		/// <summary>
		/// Volatile because the frame handlers read it on SDK event threads without taking
		/// syncRoot.
		/// </summary>
		private volatile Boolean isStreaming;
		/// <summary>
		/// Cached value, so GetProperty answers without touching the device. It is read from the
		/// sensor after Start and updated by SetProperty.
		/// </summary>
		private Int32 elevationAngle; // of which kinectSensor
		/// <summary>
		/// Hands angle values to SetElevationAngle, constructed with a one-second interval.
		/// </summary>
		private readonly BackgroundChanger<int> elevationAngleBackgroundChanger;
		private VideoMode mode;
		/// <summary>
		/// Null until the first UpdateStateFromStatus call. After that it lets a transition from a
		/// bad status to a good one be detected.
		/// </summary>
		private KinectStatus? oldStatus;

		/// <summary>
		/// The table and the UniqueKinectId it was built for. The getter compares them and refuses
		/// to return a table built for another running sensor.
		/// </summary>
		private IDepthToCameraSpaceTable depthToCameraSpaceTable;
		private String depthToCameraSpaceTableDeviceId;
		private IDepthToColorApproximation depthToColorApproximation;
		private String depthToColorApproximationDeviceId;

		public KinectVideoSource(KinectSensor kinectSensor, DispatcherThread dispatcherThread)
		{
			this.trace = new TraceWriter(String.Format("{0} [Device={1}]", typeof(KinectVideoSource).FullName, kinectSensor.DeviceConnectionId));
			this.trace.Information("Object creating");
			this.statusAndErrorMessagePair = new StatusAndErrorMessagePair<VideoSourceStatus>(this, VideoSourceStatus.Error);

			this.kinectSensor = kinectSensor;
			this.dispatcherThread = dispatcherThread;
			// A connection id with this prefix selects the Windows model. Any other id is treated
			// as the Xbox model, which changes DeviceModel and trims AllProperties.
			this.isForWindows = kinectSensor.DeviceConnectionId.StartsWith(@"USB\VID_045E&PID_02C2", StringComparison.InvariantCultureIgnoreCase);
			this.elevationAngleBackgroundChanger = new BackgroundChanger<int>(SetElevationAngle, TimeSpan.FromSeconds(1));

			// Ready is set first and then possibly overwritten by UpdateStateFromStatus. A bad
			// sensor status at construction turns into Error and stops the sensor.
			this.statusAndErrorMessagePair.SetNonErrorStatus(VideoSourceStatus.Ready);
			{
				this.kinectSensor.DepthFrameReady += OnDepthFrameReady;
				this.kinectSensor.ColorFrameReady += OnColorFrameReady;
			}
			this.UpdateStateFromStatus();

			this.trace.Information("Object created");
		}

		/// <summary>
		/// Runs for values handed to elevationAngleBackgroundChanger. While the sensor is stopped
		/// the value is dropped, so StartStreaming resubmits the cached angle.
		/// </summary>
		private void SetElevationAngle(int value)
		{
			KinectSensor ks;
			lock (this.syncRoot)
				ks = this.kinectSensor;
			if (ks != null && ks.IsRunning)
				this.kinectSensor.ElevationAngle = value;
		}

		#region Dispose

		/// <summary>
		/// Order matters. The angle changer is disposed first so no tilt write follows the sensor
		/// stop. Handlers are unsubscribed before the buffers are freed. Each free happens under
		/// its channel lock, so a handler already copying finishes first. Later handlers see
		/// IntPtr.Zero and return.
		/// </summary>
		public void Dispose()
		{
			lock (this.syncRoot)
			{
				this.trace.Information("Object disposing");
				this.elevationAngleBackgroundChanger.Dispose();
				this.ThrowlessSensorStop();
				this.kinectSensor.DepthFrameReady -= this.OnDepthFrameReady;
				this.kinectSensor.ColorFrameReady -= this.OnColorFrameReady;
				this.statusAndErrorMessagePair.SetNonErrorStatus(VideoSourceStatus.Unknown);
				lock (this.depthSyncObj)
				{
					if (this.sensorDepthBuffer != IntPtr.Zero)
					{
						Marshal.FreeHGlobal(this.sensorDepthBuffer);
						this.sensorDepthBufferLength = 0;
						this.sensorDepthBuffer = IntPtr.Zero;
					}
				}
				lock (this.colorSyncObj)
				{
					if (this.sensorColorBuffer != IntPtr.Zero)
					{
						Marshal.FreeHGlobal(this.sensorColorBuffer);
						this.sensorColorBufferLength = 0;
						this.sensorColorBuffer = IntPtr.Zero;
					}
				}
				this.trace.Information("Object disposed");
			}
		}

		/// <summary>
		/// Swallows and logs any exception, so Dispose, Deinit and status handling always continue
		/// past a failed stop.
		/// </summary>
		private void ThrowlessSensorStop()
		{
			try
			{
				this.trace.Information("kinectSensor stopping");
				this.kinectSensor.Stop(); // also stops kinectSensor.ColorStream and kinectSensor.DepthStream
				this.trace.Information("kinectSensor stopped");
			}
			catch (Exception ex)
			{
				this.trace.Warning(ex, "Exception in kinectSensor.Stop()");
			}
		}

		#endregion

		#region IVideoSource implementation

		public IEnumerable<VideoMode> SupportedModes
		{
			get { return KinectModes.All; }
		}

		public VideoMode DefaultMode
		{
			get { return KinectModes.VGAat30withRgb; }
		}

		/// <summary>
		/// Buffers are reallocated for the new mode before the sensor status is checked, so a
		/// failed Init still leaves buffers sized for the requested mode. A bad status returns
		/// false without changing the source status. The sensor is started only if it is not
		/// already running.
		/// </summary>
		public bool Init(VideoMode mode)
		{
			lock (this.syncRoot)
			{
				this.trace.Information("Initializing for mode {0}", mode.ToString());
				this.CurrentMode = mode;
				lock (this.depthSyncObj)
				{
					if (this.sensorDepthBuffer != IntPtr.Zero)
					{
						Marshal.FreeHGlobal(this.sensorDepthBuffer);
						this.sensorDepthBufferLength = 0;
						this.sensorDepthBuffer = IntPtr.Zero;
					}
					// Frees any previous allocation first, so repeated Init calls with different
					// modes do not leak unmanaged memory.
					this.sensorDepthBufferLength = mode.PrimaryChannelDescriptor.Resolution.TotalPixels;
					this.sensorDepthBuffer = Marshal.AllocHGlobal(this.sensorDepthBufferLength * sizeof(int));
					this.depthBuffer = new byte[this.sensorDepthBufferLength * sizeof(short)];
				}
				lock (this.colorSyncObj)
				{
					if (this.sensorColorBuffer != IntPtr.Zero)
					{
						Marshal.FreeHGlobal(this.sensorColorBuffer);
						this.sensorColorBufferLength = 0;
						this.sensorColorBuffer = IntPtr.Zero;
					}
					// With no secondary channel, colorBuffer is set to null, which makes
					// OnColorFrameReady return without raising SecondaryFrameReady.
					if (mode.SecondaryChannelDescriptor != null)
					{
						this.sensorColorBufferLength = mode.SecondaryChannelDescriptor.Resolution.TotalPixels;
						this.sensorColorBuffer = Marshal.AllocHGlobal(this.sensorColorBufferLength);
						this.colorBuffer = new byte[this.sensorColorBufferLength];
					}
					else
						this.colorBuffer = null;
				}
				if (!this.kinectSensor.Status.IsOk())
				{
					this.trace.Information("Not initialized - bad status {0}", this.kinectSensor.Status);
					return false;
				}
				if (!this.kinectSensor.IsRunning)
				{
					try
					{
						this.trace.Information("kinectSensor starting");
						this.kinectSensor.Start(); // also starts kinectSensor.ColorStream and kinectSensor.DepthStream
						// The cached angle comes from the device here, so a later StartStreaming
						// writes back the device's own angle unless SetProperty changed it.
						this.elevationAngle = this.kinectSensor.ElevationAngle;
						this.trace.Information("kinectSensor started");
					}
					catch (IOException ex)
					{
						// An IOException from Start is reported with the ApplicationsConflict
						// message instead of the exception text.
						this.trace.Warning(ex, "Exception in kinectSensor.Start");
						this.statusAndErrorMessagePair.SetError(Resources.ApplicationsConflict);
						return false;
					}
					catch (Exception ex)
					{
						this.trace.Warning(ex, "Exception in kinectSensor.Start");
						this.statusAndErrorMessagePair.SetError(ex);
						return false;
					}
				}
				this.statusAndErrorMessagePair.SetNonErrorStatus(VideoSourceStatus.Initialized);
				this.trace.Information("Initialized mode {0}", mode);
				return true;
			}
		}

		/// <summary>
		/// Color is enabled only when the mode has a secondary channel, and always as raw Bayer
		/// 640x480 at 30 fps. The depth format comes from the primary channel's resolution. Frames
		/// whose length differs from the Init-sized buffers are dropped by the handlers.
		/// </summary>
		public bool StartStreaming()
		{
			lock (this.syncRoot)
			{
				this.trace.Information("Streaming starting");
				if (!this.kinectSensor.Status.IsOk())
				{
					this.trace.Information("Streaming is not started - bad status {0}", this.kinectSensor.Status);
					return false;
				}
				try
				{
					if (this.mode.SecondaryChannelDescriptor != null)
					{
						var colorFormat = ColorImageFormat.RawBayerResolution640x480Fps30;
						this.trace.Information("kinectSensor.ColorStream.Enable({0})", colorFormat);
						this.kinectSensor.ColorStream.Enable(colorFormat);
					}
					var depthFormat = this.mode.PrimaryChannelDescriptor.Resolution.ToDepthImageFormat();
					this.trace.Information("kinectSensor.DepthStream.Enable({0})", depthFormat);
					this.kinectSensor.DepthStream.Enable(depthFormat);
				}
				catch (Exception ex)
				{
					this.trace.Warning(ex, "Exception during StartStreaming");
					this.statusAndErrorMessagePair.SetError(ex);
					return false;
				}
				this.statusAndErrorMessagePair.SetNonErrorStatus(VideoSourceStatus.Streaming);
				// isStreaming is set only after both streams are enabled, so frames arriving
				// earlier are ignored by the handlers.
				this.isStreaming = true;
				// Resubmits the cached angle, because SetElevationAngle drops values while the
				// sensor is not running.
				this.elevationAngleBackgroundChanger.SetValue(this.elevationAngle);
				this.trace.Information("Streaming started");
				return true;
			}
		}

		public void StopStreaming()
		{
			lock (this.syncRoot)
			{
				this.trace.Information("Streaming stopping");
				// Cleared before the streams are disabled, so handlers stop raising events even if
				// Disable throws. A Disable exception is only logged.
				this.isStreaming = false;
				try
				{
					this.kinectSensor.DepthStream.Disable();
					this.kinectSensor.ColorStream.Disable();
				}
				catch (Exception ex)
				{
					this.trace.Warning(ex, "Exception during StopStreaming");
				}
				// Only Streaming falls back to Initialized; an error or other status set meanwhile is kept.
				if (this.Status == VideoSourceStatus.Streaming)
					this.statusAndErrorMessagePair.SetNonErrorStatus(VideoSourceStatus.Initialized);
				this.trace.Information("Streaming stopped");
			}
		}

		public void Deinit()
		{
			// Called before taking syncRoot. StopStreaming takes the lock itself, and the sensor
			// is stopped only after the streams are disabled.
			this.StopStreaming();
			lock (this.syncRoot)
			{
				this.trace.Information("Deiniting");
				this.ThrowlessSensorStop();
				this.CurrentMode = null;
				// Error and Unknown are kept so Deinit does not hide an error or a
				// disposal.
				if (this.Status != VideoSourceStatus.Error && this.Status != VideoSourceStatus.Unknown)
					this.statusAndErrorMessagePair.SetNonErrorStatus(VideoSourceStatus.Ready);
				this.trace.Information("Deinited");
			}
		}

		public event EventHandler<FrameReadyArgs> PrimaryFrameReady;
		public event EventHandler<FrameReadyArgs> SecondaryFrameReady;

		public String ModelName
		{
			get { return this.DeviceModel.Name; }
		}

		public String ModelImageResourceName
		{
			get { return this.DeviceModel.ImageResourceName; }
		}

		/// <summary>
		/// Chosen only by isForWindows, which is fixed at construction.
		/// </summary>
		private VideoDeviceModelInfo DeviceModel
		{
			get
			{
				if (!this.isForWindows)
					return DeviceModels.KinectForXbox;
				else
					return DeviceModels.KinectForWindows;
			}
		}

		public String DevicePath
		{
			get { return this.kinectSensor.DeviceConnectionId; }
		}

		public Boolean RequiresSoloBackgroundEvaluation
		{
			get { return true; }
		}

		public VideoMode CurrentMode
		{
			get { lock (this.syncRoot) return this.mode; }
			private set { lock (this.syncRoot) this.mode = value; }
		}

		public VideoSourceStatus Status
		{
			get { return this.statusAndErrorMessagePair.Status; }
		}

		public String ErrorMessage
		{
			get { return this.statusAndErrorMessagePair.ErrorMessage; }
		}

		public event EventHandler StatusChanged
		{
			add { this.statusAndErrorMessagePair.Changed += value; }
			remove { this.statusAndErrorMessagePair.Changed -= value; }
		}

		/// <summary>
		/// Range and boolean values are first converted to int or bool, then validated by the
		/// property. The elevation angle is handled locally: an unchanged value returns at once,
		/// and a new one is cached and handed to the background changer. All other known properties
		/// go to the color camera settings.
		/// </summary>
		public bool SetProperty(IProperty property, object value)
		{
			this.trace.Information("SetProperty: {0} to {1}", property.Name, value);
			if (property is RangeProperty)
			{
				int intValue;
				if (!RangeProperty.TryCastValue(value, out intValue))
					return false;
				value = intValue;
			}
			else if (property is BooleanProperty)
			{
				bool boolValue;
				if (!BooleanProperty.TryCastValue(value, out boolValue))
					return false;
				value = boolValue;
			}
			bool propertyCorrection = property.IsValueCorrect(value);
			if (!propertyCorrection)
				return false;
			if (property.Equals(KinectProperties.ElevationAngle))
			{
				Int32 newElevationAngle = (Int32)value;
				lock (this.syncRoot)
				{
					if (this.elevationAngle == newElevationAngle)
						return true;
					this.elevationAngle = newElevationAngle;
				}
				this.elevationAngleBackgroundChanger.SetValue(newElevationAngle);
				return true;
			}
			var descr = KinectProperties.Descriptors.FirstOrDefault(d => d.Property.Equals(property));
			if (descr == null)
			{
				this.trace.Warning("Can't set value of unknown property '{0}'", property.Name);
				return false;
			}
			bool ok = true;
			// The write runs on the dispatcher thread via BeginInvoke, so this call does not wait
			// for it. An exception from the setter is caught and logged on that thread.
			this.dispatcherThread.BeginInvoke(() =>
			{
				try { descr.Setter.Invoke(this.kinectSensor.ColorStream.CameraSettings, value); }
				catch (Exception ex) { this.trace.Warning(ex, "Can't set value of property '{0}'", property.Name); ok = false; }
			});
			return ok;
		}

		/// <summary>
		/// Returns the cached elevation angle without device access. An unknown property yields its
		/// DefaultValue. Other values are read synchronously on the dispatcher thread, keeping the
		/// default if the getter throws, and range values are then snapped to the step grid and
		/// clamped.
		/// </summary>
		public object GetProperty(IProperty property)
		{
			lock (this.syncRoot)
			{
				if (property.Equals(KinectProperties.ElevationAngle))
					return this.elevationAngle;
				Object value = property.DefaultValue;
				var descr = KinectProperties.Descriptors.FirstOrDefault(d => d.Property.Equals(property));
				if (descr == null)
				{
					this.trace.Warning("Can't get value of unknown property '{0}'", property.Name);
					return value;
				}
				this.dispatcherThread.Invoke(() =>
				{
					try { value = descr.Getter.Invoke(this.kinectSensor.ColorStream.CameraSettings); }
					catch (Exception ex) { this.trace.Warning(ex, "Can't get value of property '{0}'", property.Name); }
				});
				if (property is IRangeProperty)
				{
					// For functions f(x) which change int value continuously in real usecases
					// it is sometimes needed to make integers f(x) where {x=0,1,2,...} equal
					// after using device settings dialogs, even if f(x) changes continuously
					// e.g. to forbid this: 3-->3,4-->4,5-->5,6-->6,7-->7,8-->8,9-->9,10-->9,11-->10,12-->11 etc.
					// we need: floor(x) -> y and ceiling(x) -> y provide equal results
					var rangeProp = (IRangeProperty)property;
					var intValue = (int)value;
					// Example with MinValue 1 and Step 2: a read of 4 gives (4-1)%2=1, so it
					// becomes 1+(3/2)*2=3. A read of 40 becomes 39, then Min with a MaxValue of 32
					// clamps it to 32.
					if (rangeProp.Step != 1 && (intValue - rangeProp.MinValue) % rangeProp.Step != 0)
						intValue = rangeProp.MinValue + (((intValue - rangeProp.MinValue) / rangeProp.Step) * rangeProp.Step);
					intValue = Math.Min(rangeProp.MaxValue, intValue);
					intValue = Math.Max(rangeProp.MinValue, intValue);
					// For example, on one important device, brightness property has range [1;32] and step=2.
					// Returned values can be 1 or 3, but not 2 - so we need to take floor(x).
					value = intValue;
				}
				return value;
			}
		}

		/// <summary>
		/// A property is disabled when the sensor is not Connected or when its auto-mode property
		/// reads true. The nested GetProperty call takes syncRoot again, which C# locks allow on
		/// the same thread.
		/// </summary>
		public bool IsPropertyEnabled(IProperty property)
		{
			lock (this.syncRoot)
			{
				if (this.kinectSensor.Status != KinectStatus.Connected)
					return false;
				IBooleanProperty autoModeProperty = property.AutoModeProperty;
				if (autoModeProperty != null && (bool)this.GetProperty(autoModeProperty))
					return false;
				return true;
			}
		}
		public IEnumerable<IProperty> AllProperties
		{
			get
			{
				var properties = KinectProperties.Descriptors.Select(d => d.Property);
				// On the Xbox model only the first descriptor's property is exposed.
				if (!this.isForWindows)
					properties = properties.Take(1);
				return properties;
			}
		}

		/// <summary>
		/// Maps depth pixel (0,0) at 3000 mm into skeleton space, always using the 640x480 format.
		/// The corner's angle from the optical axis is atan(|X/Z|), and doubling it gives the full
		/// field. For example, X/Z = 0.5 gives 26.57 degrees, doubled to 53.13. Color uses the
		/// SDK's nominal value.
		/// </summary>
		public double? GetHorizontalFieldOfViewInDegrees(ChannelDescriptor channel)
		{
			if (channel.IsDepth)
			{
				var pointInFrontOfSensor = this.kinectSensor.CoordinateMapper.MapDepthPointToSkeletonPoint(DepthImageFormat.Resolution640x480Fps30, new DepthImagePoint { X = 0, Y = 0, Depth = 3000 });
				return RadiansToDegrees(2 * Math.Atan(Math.Abs(pointInFrontOfSensor.X / pointInFrontOfSensor.Z)));
			}
			else
				return this.kinectSensor.ColorStream.NominalHorizontalFieldOfView;
		}

		/// <summary>
		/// Same corner mapping as the horizontal case, using Y instead of X.
		/// </summary>
		public double? GetVerticalFieldOfViewInDegrees(ChannelDescriptor channel)
		{
			if (channel.IsDepth)
			{
				var pointInFrontOfSensor = this.kinectSensor.CoordinateMapper.MapDepthPointToSkeletonPoint(DepthImageFormat.Resolution640x480Fps30, new DepthImagePoint { X = 0, Y = 0, Depth = 3000 });
				return RadiansToDegrees(2 * Math.Atan(Math.Abs(pointInFrontOfSensor.Y / pointInFrontOfSensor.Z)));
			}
			else
				return this.kinectSensor.ColorStream.NominalVerticalFieldOfView;
		}
		private static double RadiansToDegrees(double radians)
		{
			return radians * 180 / Math.PI;
		}

		public bool HasBuiltInPropertyDialog
		{
			get { return false; }
		}

		public bool ShowBuiltInPropertyDialog(IntPtr hwndOwner, int x, int y)
		{
			return false;
		}

		#endregion

		/// <summary>
		/// Defers the update through DelegateHelper.InvokeAsync, so the thread raising the event
		/// does not wait on syncRoot.
		/// </summary>
		internal void OnSensorStatusChanged(object sender, StatusChangedEventArgs e)
		{
			DelegateHelper.InvokeAsync(this.UpdateStateFromStatus);
		}

		/// <summary>
		/// Cheap checks run before the lock. A frame that cannot be opened is reported as null data
		/// with zero resolution and timestamp. A frame whose pixel count differs from the
		/// Init-sized buffer is dropped silently.
		/// </summary>
		private void OnDepthFrameReady(object sender, DepthImageFrameReadyEventArgs e)
		{
			if (!this.isStreaming)
				return;
			var handler = this.PrimaryFrameReady;
			if (handler == null)
				return;
			lock (this.depthSyncObj)
			{
				if (this.depthBuffer == null || this.sensorDepthBuffer == IntPtr.Zero)
					return;
				VideoResolution resolution = new VideoResolution();
				VideoFormat format = 0;
				long timestamp = 0;
				long? frameNumber = null;
				using (var frame = e.OpenDepthImageFrame())
				{
					if (frame == null)
					{
						this.RaiseFrameReadyEvent(handler, null, resolution, format, timestamp, frameNumber);
						return;
					}
					if (frame.PixelDataLength != this.sensorDepthBufferLength)
						return;
					resolution.Width = frame.Width;
					resolution.Height = frame.Height;
					format = frame.Format.ToVideoFormat();
					timestamp = frame.Timestamp;
					frameNumber = frame.FrameNumber;
					frame.CopyDepthImagePixelDataTo(this.sensorDepthBuffer, frame.PixelDataLength);
				}
				// Converts the four-byte pixels in the unmanaged buffer into depthBuffer. The same
				// array is passed on every frame. The event is raised inside depthSyncObj, so
				// listeners must finish with the data before the next frame overwrites it.
				ImagePreprocessing.PreprocessDepth(this.sensorDepthBuffer, this.depthBuffer, resolution, 3);
				this.RaiseFrameReadyEvent(handler, this.depthBuffer, resolution, format, timestamp, frameNumber);
			}
		}

		/// <summary>
		/// Mirrors OnDepthFrameReady for color, except that PixelDataLength is compared with the
		/// byte count, which equals the pixel count for raw Bayer.
		/// </summary>
		private void OnColorFrameReady(object sender, ColorImageFrameReadyEventArgs e)
		{
			if (!this.isStreaming)
				return;
			var handler = this.SecondaryFrameReady;
			if (handler == null)
				return;
			lock (this.colorSyncObj)
			{
				if (this.colorBuffer == null || this.sensorColorBuffer == IntPtr.Zero)
					return;
				VideoResolution resolution = new VideoResolution();
				VideoFormat format = 0;
				long timestamp = 0;
				long? frameNumber = null;
				using (var frame = e.OpenColorImageFrame())
				{
					if (frame == null)
					{
						this.RaiseFrameReadyEvent(handler, null, resolution, format, timestamp, frameNumber);
						return;
					}
					if (frame.PixelDataLength != this.sensorColorBufferLength)
						return;
					resolution.Width = frame.Width;
					resolution.Height = frame.Height;
					format = frame.Format.ToVideoFormat();
					timestamp = frame.Timestamp;
					frameNumber = frame.FrameNumber;
					frame.CopyPixelDataTo(this.sensorColorBuffer, this.sensorColorBufferLength);
				}
				// Turns the raw Bayer bytes into colorBuffer. That array is reused and overwritten
				// by the next frame, just as on the depth side.
				ImagePreprocessing.PreprocessBayer(this.sensorColorBuffer, this.colorBuffer, resolution);
				this.RaiseFrameReadyEvent(handler, this.colorBuffer, resolution, format, timestamp, frameNumber);
			}
		}

		private void RaiseFrameReadyEvent(EventHandler<FrameReadyArgs> handler, Byte[] dataOrNull,
			VideoResolution resolution, VideoFormat format, Int64 timeMilliseconds, Int64? frameNumber)
		{
			var args = new FrameReadyArgs(dataOrNull, resolution, format, timeMilliseconds, frameNumber);
			handler.Invoke(this, args);
		}

		private void UpdateStateFromStatus()
		{
			lock (this.syncRoot)
			{
				var status = this.kinectSensor.Status;
				this.trace.Information("Sensor status changed: new value = {0}, old value = {1}", status, this.oldStatus);
				// Any bad sensor status stops the sensor and turns into an error; recovery to
				// Streaming, Initialized or Ready happens only on the transition from a bad status to a
				// good one.
				if (!status.IsOk())
				{
					this.ThrowlessSensorStop();
					var message = status.ToUserMessage();
					this.statusAndErrorMessagePair.SetError(message);
				}
				else if (this.oldStatus == null)
				{
					// The first good status seen becomes Ready. Later good-to-good changes leave
					// the status untouched.
					this.statusAndErrorMessagePair.SetNonErrorStatus(VideoSourceStatus.Ready);
				}
				else if (!this.oldStatus.Value.IsOk())
				{
					// After recovery, the status follows the current state: Streaming if
					// isStreaming is still set, Initialized if the sensor is running, otherwise
					// Ready.
					if (this.isStreaming)
						this.statusAndErrorMessagePair.SetNonErrorStatus(VideoSourceStatus.Streaming);
					else if (this.kinectSensor.IsRunning)
						this.statusAndErrorMessagePair.SetNonErrorStatus(VideoSourceStatus.Initialized);
					else
						this.statusAndErrorMessagePair.SetNonErrorStatus(VideoSourceStatus.Ready);
				}
				this.oldStatus = status;
			}
		}

		/// <summary>
		/// Throws unless UpdateCoordinateMapping has run. It also throws if a running sensor
		/// reports a different UniqueKinectId. While the sensor is stopped, a previously built
		/// table is returned as is.
		/// </summary>
		public IDepthToCameraSpaceTable DepthToCameraSpaceTable
		{
			get
			{
				lock (this.syncRoot)
				{
					if (String.IsNullOrEmpty(this.depthToCameraSpaceTableDeviceId) ||
						this.kinectSensor != null && this.kinectSensor.IsRunning && this.depthToCameraSpaceTableDeviceId != this.kinectSensor.UniqueKinectId)
					{
						throw new ApplicationException("UpdateCoordinateMapping() method should be called before");
					}
					return this.depthToCameraSpaceTable;
				}
			}
		}

		public IDepthToColorApproximation DepthToColorApproximation
		{
			get
			{
				lock (this.syncRoot)
				{
					if (String.IsNullOrEmpty(this.depthToColorApproximationDeviceId) ||
						this.kinectSensor != null && this.kinectSensor.IsRunning && this.depthToColorApproximationDeviceId != this.kinectSensor.UniqueKinectId)
					{
						throw new ApplicationException("UpdateCoordinateMapping() method should be called before");
					}
					return this.depthToColorApproximation;
				}
			}
		}

		/// <summary>
		/// Builds both tables under syncRoot, so the getters never see one half-updated. Each call
		/// rebuilds both tables.
		/// </summary>
		public void UpdateCoordinateMapping()
		{
			lock (this.syncRoot)
			{
				this.UpdateDepthToColorApproximationIfNeeded();
				this.UpdateDepthToCameraSpaceTableIfNeeded();
			}
		}

		/// <summary>
		/// Every depth pixel is set to 2500 mm and mapped to skeleton space, which is in meters.
		/// Dividing by 2.5 gives X/Z and Y/Z, the position on a plane one unit in front of the
		/// sensor. The size and format come from the current DepthStream.
		/// </summary>
		private void UpdateDepthToCameraSpaceTableIfNeeded()
		{
			var depthWidth = this.kinectSensor.DepthStream.FrameWidth;
			var depthHeight = this.kinectSensor.DepthStream.FrameHeight;
			var depthPixels = new DepthImagePixel[depthWidth * depthHeight];
			for (var i = 0; i != depthPixels.Length; i++)
				depthPixels[i].Depth = 2500;
			var skeletonPoints = new SkeletonPoint[depthPixels.Length];
			this.kinectSensor.CoordinateMapper.MapDepthFrameToSkeletonFrame(this.kinectSensor.DepthStream.Format, depthPixels, skeletonPoints);
			var cameraPoints = new Vector2d[skeletonPoints.Length];
			for (var y = 0; y != depthHeight; y++)
			{
				var startOfRowP1 = y * depthWidth;
				// Writes each row right to left and negates X, producing a horizontally mirrored
				// table. For width 640 at y=0, source index 0 lands at index 639.
				var startOfRowP2 = startOfRowP1 + depthWidth - 1;
				for (var x = 0; x != depthWidth; x++)
				{
					var skelP = skeletonPoints[startOfRowP1++];
					cameraPoints[startOfRowP2--] = new Vector2d(-skelP.X / 2.5, skelP.Y / 2.5);
				}
			}
			this.depthToCameraSpaceTable = new DepthToCameraSpaceTable(depthWidth, depthHeight, cameraPoints);
			this.depthToCameraSpaceTableDeviceId = this.kinectSensor.UniqueKinectId;
		}

		/// <summary>
		/// Uses fixed 640x480 depth and RGB color formats regardless of the current mode. The
		/// resulting approximation is tagged with the sensor id and written to the trace.
		/// </summary>
		private void UpdateDepthToColorApproximationIfNeeded()
		{
			var depthFormat = DepthImageFormat.Resolution640x480Fps30;
			var depthWidth = VideoResolution.VGA.Width;
			var depthHeight = VideoResolution.VGA.Height;
			var colorFormat = ColorImageFormat.RgbResolution640x480Fps30;
			var colorWidth = VideoResolution.VGA.Width;
			var colorHeight = VideoResolution.VGA.Height;
			var depthToColorMapper = new DepthToColorMapper(kinectSensor, depthFormat, depthWidth, colorFormat, colorWidth);
			var depthToColorApproximator = new DepthToColorApproximator(
				new SensorCameraInfo(depthWidth, depthHeight),
				new SensorCameraInfo(colorWidth, colorHeight),
				depthToColorMapper);
			this.depthToColorApproximation = depthToColorApproximator.Approximate(1800, 500, 1800, 20, 5, 5);
			this.depthToColorApproximationDeviceId = this.kinectSensor.UniqueKinectId;
			this.trace.Information("Depth-to-color approximation:\n{0}", this.depthToColorApproximation.FormatAsString());
		}

		/// <summary>
		/// Adapts the SDK's depth-to-color point mapping to IDepthToColorMapper. Column coordinates
		/// are mirrored on both sides to match the mirrored layout used in this class.
		/// </summary>
		private sealed class DepthToColorMapper : IDepthToColorMapper
		{
			private readonly KinectSensor kinectSensor;
			private readonly DepthImageFormat depthImageFormat;
			private readonly Int32 depthWidth;
			private readonly ColorImageFormat colorImageFormat;
			private readonly Int32 colorWidth;

			public DepthToColorMapper(KinectSensor kinectSensor, DepthImageFormat depthImageFormat, Int32 depthWidth,
				ColorImageFormat colorImageFormat, Int32 colorWidth)
			{
				this.kinectSensor = kinectSensor;
				this.depthImageFormat = depthImageFormat;
				this.depthWidth = depthWidth;
				this.colorImageFormat = colorImageFormat;
				this.colorWidth = colorWidth;
			}

			/// <summary>
			/// Example with a width of 640: input depthX 0 is passed to the SDK as 639. An SDK
			/// color X of 100 is returned as 539. Every pixel is reported as mappable.
			/// </summary>
			public bool Map(int depthX, int depthY, Int16 depthInMm, out Int32 colorX, out Int32 colorY)
			{
				depthX = depthWidth - 1 - depthX;
				ColorImagePoint colorPoint = kinectSensor.CoordinateMapper.MapDepthPointToColorPoint(
					depthImageFormat, new DepthImagePoint { X = depthX, Y = depthY, Depth = depthInMm }, colorImageFormat);
				colorX = colorWidth - 1 - colorPoint.X;
				colorY = colorPoint.Y;
				return true; // 'true' means that this pixel is mappable
			}
		}
	}
}
