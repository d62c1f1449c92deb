/*
 * Reports a depth sensor that cannot be used. Its status is always Error, with a message chosen
 * when it is constructed. It exposes no modes, properties, frames or coordinate mappings. Every
 * operation either does nothing or reports failure.
 */
using System;
using System.Collections.Generic;
using zalleLixDepthSensorCalibration;
using cymeRo.Base;
using cymeRo.Base.VideoSource;

namespace cymeRo.Xtion2
{
	internal sealed class ConflictWithKinect2VideoSource: IDepthSensor
	{
		/// <summary>
		/// Builds the WPF resource path "/AssemblyName;component/..." from the Xtion2VideoSource
		/// assembly, so the model image resolves from that assembly rather than the caller's.
		/// </summary>
		private static readonly string xtion2ImageResourceName = string.Format("/{0};component/Properties/xtion2.jpg", typeof (Xtion2VideoSource).Assembly.GetName().Name);

		public ConflictWithKinect2VideoSource(bool kinect2StillConnected)
		{
			// The flag selects which of the two resource strings becomes the fixed error message;
			// it cannot change afterwards.
			ErrorMessage = kinect2StillConnected ? Properties.Resources.ConflictWithConnectedKinect2Short : Properties.Resources.RecorderMustBeRestarted;
		}
		public IDepthToCameraSpaceTable DepthToCameraSpaceTable { get { return null; } }
		public IDepthToColorApproximation DepthToColorApproximation { get { return null; } }
		/// <summary>
		/// Each call returns a new empty array, so enumerating callers get no items and never null.
		/// </summary>
		public IEnumerable<VideoMode> SupportedModes { get { return new VideoMode[0]; } }
		public VideoMode  DefaultMode { get { return null; } }
		public VideoMode CurrentMode { get { return null; } }
		public VideoSourceStatus Status { get { return VideoSourceStatus.Error; } }
		public string ErrorMessage { get; private set; }
		public bool HasBuiltInPropertyDialog { get { return false; } }
		public bool RequiresSoloBackgroundEvaluation { get { return false; } }
		public string ModelName { get { return Properties.Resources.ProviderName; } }
		public string ModelImageResourceName { get { return xtion2ImageResourceName; } }
		public string DevicePath { get { return conflictDevicePath; } }
		public IEnumerable<IProperty> AllProperties { get { return new IProperty[0]; } }

		public event EventHandler<FrameReadyArgs> PrimaryFrameReady
		{
			// Handlers are discarded and never raised, which matches a Status that never changes.
			add { }
			remove { }
		}
		public event EventHandler<FrameReadyArgs> SecondaryFrameReady
		{
			add { }
			remove { }
		}
		public event EventHandler StatusChanged
		{
			add { }
			remove { }
		}

		private const string conflictDevicePath = "conflict-with-Kinect2";

		public void Deinit() { }
		public double? GetHorizontalFieldOfViewInDegrees(ChannelDescriptor channel) { return null; }
		public object GetProperty(IProperty property) { return null; }
		public double? GetVerticalFieldOfViewInDegrees(ChannelDescriptor channel) { return null; }
		/// <summary>
		/// Fails for any mode, including null, so the sensor can never be initialised or streamed.
		/// </summary>
		public bool Init(VideoMode mode) { return false; }
		public bool IsPropertyEnabled(IProperty property) { return false; }
		public bool SetProperty(IProperty property, object value) { return false; }
		public bool ShowBuiltInPropertyDialog(IntPtr hwndOwner, int x, int y) { return false; }
		public bool StartStreaming() { return false; }
		public void StopStreaming() { }
		public void UpdateCoordinateMapping() { }
	}
}
