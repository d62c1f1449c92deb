/*
 * Keeps calibration, camera parameters and a rotation hint for each (device id, frame rate) pair,
 * and applies them when the base factory asks CreateCodecInfo to build a device source. The
 * setters and CreateCodecInfo all share one lazily filled dictionary, so setters may run in any
 * order, and a pair never configured gets an empty entry with default values. When an entry holds
 * a non-empty calibration, the frame stream is wrapped in a RenderedVideoSource and paired with a
 * DataChunkForwarder. Otherwise the original stream is kept and the base class builds the
 * background writer.
 */
using zalleLixDepthSensorCalibration;
using cytaRia;
using cymeRo.CameraCalibration;
using System;
using System.Collections.Generic;

/// <summary>
/// Creates device sources using calibration, camera parameters and video rotation stored per device and frame rate
/// </summary>
internal sealed class CameraCalibrationCache : CodecFactory
{
	// This dictionary stores settings that are not explicitly defined by config but used along with them.
	private readonly Dictionary<(int deviceId, int framesPerSecond), Entry> _settingsHolder = new Dictionary<(int deviceId, int framesPerSecond), Entry>();

	public CameraCalibrationCache() : base(ServiceLocator.GetService<IConverterFactory>()) { }

	/// <summary>
	/// Stored values are read only when CreateCodecInfo runs for the same device id and frame rate.
	/// </summary>
	public void SetCalibrationData(int deviceId, int framesPerSecond, PixelBufferPair calibration)
	{
		GetOrCreateSettings(deviceId, framesPerSecond).SetCalibration(calibration);
	}

	public void SetCameraParameters(int deviceId, int framesPerSecond, CameraParameters cameraParameters)
	{
		GetOrCreateSettings(deviceId, framesPerSecond).CameraParameters = cameraParameters;
	}

	/// <summary>
	/// Sets frame rotation, e.g. for nonstandard camera installation.
	/// </summary>
	public void SetVideoRotation(int deviceId, int framesPerSecond, VideoRotation rotationHint)
	{
		GetOrCreateSettings(deviceId, framesPerSecond).SetVideoRotation(rotationHint);
	}

	protected override DeviceSource CreateCodecInfo(int deviceId, int framesPerSecond, ISensorCodeProvider sensor, string name, IFrameStream stream, Func<PixelBufferPair, IBackgroundProcessor> createProcessor, Func<PixelBufferPair, IBackgroundHolder> createHolder, IImageSource imageSource, bool broadcasting)
	{
		// Broadcasting sources are not supported by this factory and always raise
		// InvalidOperationException.
		if (broadcasting)
			throw new InvalidOperationException();
		IBufferWriter writer = null;
		IFrameStream resultStream = stream;
		Entry settings = GetOrCreateSettings(deviceId, framesPerSecond);
		// An empty calibration means frames pass through without undistortion.
		bool hasCalibration = !settings.GetCalibration().IsEmpty();
		if (hasCalibration)
		{
			(IFrameStream undistortedStream, IBufferWriter undistortedWriter) = CreateUndistortedStream(settings.GetCalibration(), stream, createProcessor, createHolder);
			resultStream = undistortedStream;
			writer = undistortedWriter;
		}
		// The writer is still null here only when there was no calibration, so the base background
		// writer is built from the unwrapped stream.
		if (writer == null)
			writer = CreateBackground(stream.Background, stream.IsEnabled(), createProcessor, createHolder);
		// The rotation may be null when SetVideoRotation was never called for this pair.
		return new UndistortedFrameSource(deviceId, framesPerSecond, sensor.DeviceModel, sensor.GetDeviceName(), sensor.DeviceProperties, name, resultStream, writer, imageSource, stream.GetFormat(), hasCalibration, settings.CameraParameters, settings.GetVideoRotation());
	}

	private static (IFrameStream, IBufferWriter) CreateUndistortedStream(PixelBufferPair calibration, IFrameStream stream, Func<PixelBufferPair, IBackgroundProcessor> createProcessor, Func<PixelBufferPair, IBackgroundHolder> createHolder)
	{
		IBackgroundProcessor processor = null;
		// A processor is made only for an enabled stream; for a disabled stream
		// RenderedVideoSource receives null.
		if (stream.IsEnabled())
			processor = createProcessor(stream.Background);
		RenderedVideoSource renderedSource = new RenderedVideoSource(stream, calibration, processor);
		// Unlike the processor, which is built from the stream background, the holder is built
		// from the calibration.
		DataChunkForwarder forwarder = new DataChunkForwarder(createHolder(calibration));
		return (renderedSource, forwarder);
	}

	/// <summary>
	/// Creates and stores an empty Entry on first access, so later setters for the same key update
	/// the entry that CreateCodecInfo reads.
	/// </summary>
	private Entry GetOrCreateSettings(int deviceId, int framesPerSecond)
	{
		Entry settings;
		var key = (deviceId, framesPerSecond);
		if (!_settingsHolder.TryGetValue(key, out settings))
		{
			settings = new Entry();
			_settingsHolder[key] = settings;
		}
		return settings;
	}

	/// <summary>
	/// Holds settings of one device and frame rate
	/// </summary>
	private sealed class Entry
	{
		private PixelBufferPair _calibration;
		private CameraParameters _cameraParameters;
		/// <summary>
		/// Null means no rotation hint was given, which is kept distinct from the default rotation
		/// value.
		/// </summary>
		private VideoRotation? _videoRotation;

		public PixelBufferPair GetCalibration()
		{
			return _calibration;
		}

		public void SetCalibration(PixelBufferPair calibration)
		{
			_calibration = calibration;
		}

		public CameraParameters CameraParameters
		{
			get { return _cameraParameters; }
			set
			{
				_cameraParameters = value;
			}
		}

		public VideoRotation? GetVideoRotation()
		{
			return _videoRotation;
		}

		public void SetVideoRotation(VideoRotation? videoRotation)
		{
			_videoRotation = videoRotation;
		}
	}
}
