/*
 * Implements IDepthSensor with only a name, image resource, device path and error message: it
 * reports Error status, offers no modes, properties or events, and throws
 * InvalidOperationException from its init, streaming, dialog, coordinate-mapping and lookup-table
 * members.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using zalleLixDepthSensorCalibration;

namespace cymeRo.Base.VideoSource.Helpers
{
	/// <summary>
	/// Represents a stand-in for a real depth sensor that couldn't load successfully.
	/// </summary>
	/// <remarks>
	/// This class doesn't implement any actual functionality.
	/// </remarks>
	public class ErroneousDepthSensorStub : IDepthSensor
	{
		public ErroneousDepthSensorStub(string errorMessage, string modelName, string modelImageResourceName, string devicePathPrefix)
		{
			ErrorMessage = errorMessage;
			ModelName = modelName;
			ModelImageResourceName = modelImageResourceName;
			// A new GUID is appended so that instances made with the same prefix still get
			// distinct device paths.
			DevicePath = devicePathPrefix + Guid.NewGuid();
		}

		public bool RequiresSoloBackgroundEvaluation { get { return false; } }

		public IDepthToCameraSpaceTable DepthToCameraSpaceTable { get { throw new InvalidOperationException(); } }

		public IDepthToColorApproximation DepthToColorApproximation { get { throw new InvalidOperationException(); } }

		public IEnumerable<VideoMode> SupportedModes { get { return Enumerable.Empty<VideoMode>(); } }

		/// <summary>
		/// With no modes, both DefaultMode and CurrentMode return null, which callers must expect.
		/// </summary>
		public VideoMode DefaultMode { get { return null; } }

		public VideoMode CurrentMode { get { return null; } }

		/// <summary>
		/// Status is fixed at Error and StatusChanged never fires, so ErrorMessage stays the
		/// message given to the constructor.
		/// </summary>
		public VideoSourceStatus Status { get { return VideoSourceStatus.Error; } }

		public string ErrorMessage { get; }

		public bool HasBuiltInPropertyDialog { get { return false; } }

		public bool ShowBuiltInPropertyDialog(IntPtr hwndOwner, int x, int y)
		{
			throw new InvalidOperationException();
		}

		public string ModelName { get; }

		public string ModelImageResourceName { get; }

		public string DevicePath { get; }

		public IEnumerable<IProperty> AllProperties { get { return Enumerable.Empty<IProperty>(); } }

		/// <summary>
		/// The accessors drop every handler, so subscribing succeeds but no frame or status event
		/// is ever raised.
		/// </summary>
		public event EventHandler<FrameReadyArgs> PrimaryFrameReady { add { } remove { } }

		public event EventHandler<FrameReadyArgs> SecondaryFrameReady { add { } remove { } }

		public event EventHandler StatusChanged { add { } remove { } }

		public void Deinit()
		{
			throw new InvalidOperationException();
		}

		public double? GetHorizontalFieldOfViewInDegrees(ChannelDescriptor channel)
		{
			return null;
		}

		/// <summary>
		/// Property queries return null or false instead of throwing, so code that walks
		/// AllProperties or probes a property gets empty answers.
		/// </summary>
		public object GetProperty(IProperty property)
		{
			return null;
		}

		public double? GetVerticalFieldOfViewInDegrees(ChannelDescriptor channel)
		{
			return null;
		}

		public bool Init(VideoMode mode)
		{
			throw new InvalidOperationException();
		}

		public bool IsPropertyEnabled(IProperty property)
		{
			return false;
		}

		public bool SetProperty(IProperty property, object value)
		{
			return false;
		}

		public bool StartStreaming()
		{
			throw new InvalidOperationException();
		}

		public void StopStreaming()
		{
			throw new InvalidOperationException();
		}

		public void UpdateCoordinateMapping()
		{
			throw new InvalidOperationException();
		}
	}
}
