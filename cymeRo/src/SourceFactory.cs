/*
 * Builds recording sessions and codecs for video, gyro, skeleton and sound sources, each paired
 * with an adapter that exposes the source's model name, device path and properties as device
 * information. Video sources are routed by compression method to a plain renderer, a JPEG renderer
 * or a background-subtraction wrapper, using the format handler chosen for the channel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using zalleLixDepthSensorCalibration;
using cymeRo.Base.VideoSource;
using cymeRo.Core;

internal sealed class SourceFactory
{
	private readonly IEncoderProvider _jpegEncoderSignatureProvider;

	public SourceFactory(IEncoderProvider jpegEncoderSignatureProvider = null)
	{
		_jpegEncoderSignatureProvider = jpegEncoderSignatureProvider;
	}

	public IDeviceSession CreateVideoSource(ChannelDescriptor channel, IVideoSource source, VideoRotation rotation, PixelBufferPair background, CompressionOptions compressionOptions)
	{
		SourceDeviceAdapter deviceModelProvider = new SourceDeviceAdapter(source);
		VideoFormatHandler actualFormat = VideoFormatHandler.ForFormat(channel.Format);
		// Missing options mean no compression, so a null options object never reaches the JPEG
		// branch where its quality is read.
		cymeRo.Core.CompressionMethod compressionMethod = compressionOptions?.CompressionMethod ?? cymeRo.Core.CompressionMethod.None;
		switch (compressionMethod)
		{
		case cymeRo.Core.CompressionMethod.None:
			return actualFormat.CreateRenderer(channel, source, rotation, deviceModelProvider, background, isFastRender: false);
		case cymeRo.Core.CompressionMethod.Jpeg:
		case cymeRo.Core.CompressionMethod.JpegRaw:
			if (_jpegEncoderSignatureProvider != null)
			{
				return actualFormat.CreateJpegRenderer(channel, source, rotation, deviceModelProvider, background, compressionOptions.JpegQuality, _jpegEncoderSignatureProvider);
			}
			// Without an encoder provider, the JPEG cases break out of the switch and reach the
			// exception below, as does any unlisted method.
			break;
		case cymeRo.Core.CompressionMethod.BackgroundSubtraction:
			// The fast renderer and a background encoding for the same channel are combined into
			// one session.
			return new ScratchBufferFrame(actualFormat.CreateRenderer(channel, source, rotation, deviceModelProvider, background, isFastRender: true), actualFormat.CreateEncoding(channel, background, source.ModelName));
		}
		throw new NotSupportedException($"Compression method '{compressionMethod}' not supported!");
	}

	public GyroQuaternionCodec CreateGyroSource(cymeRo.Base.GyroSource.IGyroSource source, int bufferSize)
	{
		SourceDeviceAdapter deviceModelProvider = new SourceDeviceAdapter(source);
		CalibrationProfile info = new CalibrationProfile
		{
			IsCalibrated = source.IsCalibrated
		};
		info.SetValid(source.HasMagnetometer);
		info.SetCalibrationInformation(source.CalibrationInformation);
		info.SetBufferSize(bufferSize);
		return new GyroQuaternionCodec(info, deviceModelProvider);
	}

	public SkeletonCodec CreateSkeletonSource(cymeRo.Base.ISourceBase source, cymeRo.Base.Tracking.ISkeletonSource skeletonSource)
	{
		SourceDeviceAdapter deviceModelProvider = new SourceDeviceAdapter(source);
		return new SkeletonCodec(new SkeletonConfig(zalleLixSkeletonModels.SkeletonModel.Unknown), deviceModelProvider);
	}

	public UncompressedSoundCodec CreateSoundSource(cymeRo.Base.SoundSource.ISoundSource source)
	{
		SourceDeviceAdapter deviceModelProvider = new SourceDeviceAdapter(source);
		cymeRo.Base.SoundSource.SoundMode currentMode = source.CurrentMode;
		VolumeDimensions info = new VolumeDimensions();
		// The sound layout is packed into volume fields: for 2 bytes per channel, 2 channels at
		// 48000 Hz, depth is 2, width is 2 and height is 48000.
		info.SetDepth(currentMode.BytesPerChannel);
		info.SetWidth((int)currentMode.Channels);
		info.SetHeight(currentMode.FrequencyHz);
		return new UncompressedSoundCodec(info, deviceModelProvider);
	}

	private sealed class SourceDeviceAdapter : IDeviceInfo
	{
		private readonly cymeRo.Base.ISourceBase _deviceModelProvider;

		public string DeviceModel => _deviceModelProvider.ModelName;

		public string GetDeviceName()
		{
			return _deviceModelProvider.DevicePath;
		}

		/// <summary>
		/// Evaluated lazily on each enumeration, so property values are read from the source at
		/// that time, each formatted by its own property descriptor.
		/// </summary>
		public IEnumerable<KeyValuePair<string, string>> DeviceProperties => from p in _deviceModelProvider.AllProperties
			select new KeyValuePair<string, string>(p.Name, p.FormatValue(_deviceModelProvider.GetProperty(p)));

		public SourceDeviceAdapter(cymeRo.Base.ISourceBase deviceModelProvider)
		{
			_deviceModelProvider = deviceModelProvider;
		}
	}
}
