using System.Collections.Generic;
using zalleLixDepthSensorCalibration;
using cytaRia.Imaging;
using cymeRo.CameraCalibration;
using cymeRo.Rendering.SharpDX;
using SharpDX.Toolkit.Graphics;

internal sealed class UndistortedFrameSource : DeviceSource, IRenderTargetFactory
{
	private readonly BitmapFormat bitmapFormat;

	private readonly bool isUndistorting;

	private readonly CameraParameters cameraParameters;

	private readonly VideoRotation rotation;

	private static readonly byte[] borderColor = new byte[3];

	public UndistortedFrameSource(int width, int height, string name, string id, IEnumerable<KeyValuePair<string, string>> properties, string description, IFrameStream frameStream, IBufferWriter bufferWriter, IImageSource imageSource, BitmapFormat bitmapFormat, bool isUndistorting, CameraParameters cameraParameters, VideoRotation? rotation)
		: base(width, height, name, id, properties, description, frameStream, bufferWriter, imageSource, false)
	{
		this.bitmapFormat = bitmapFormat;
		this.isUndistorting = isUndistorting;
		this.cameraParameters = cameraParameters;
		this.rotation = rotation ?? this.VideoRotation;
	}

	public BitmapFormat GetBitmapFormat2()
	{
		return this.bitmapFormat;
	}

	public bool IsUndistorting()
	{
		return this.isUndistorting;
	}

	public CameraParameters CameraParameters
	{
		get { return this.cameraParameters; }
	}

	public VideoRotation GetRotation2()
	{
		return this.rotation;
	}

	public void SetRenderFormat(IPreRenderFilterable filterable, PixelFormat? format = default)
	{
		var filters = new List<ITextureFilter>();
		if (this.CameraParameters != null)
		{
			filters.Add(this.CreateUndistortFilter(filterable));
		}
		if (format.HasValue)
		{
			filters.Add(new ChangeFormatTextureFilter(format.Value));
		}
		if (filters.Count > 0)
		{
			filterable.SetPreRenderFilter(TextureFilterChain.ChainMultiple(filters, true), true);
		}
	}

	private ITextureFilter CreateUndistortFilter(IPreRenderFilterable filterable)
	{
		LensCorrectionFilter filter = this.CameraParameters.ToUndistortSharpDX(filterable.GraphicsDevice);
		filter.SetBorderColor(new SharpDX.Color(borderColor[0], borderColor[1], borderColor[2]));
		return new TextureFilterWrapper(filter);
	}

	public IBitmapProcessor GetBitmapProcessor()
	{
		if (this.CameraParameters == null)
		{
			return null;
		}
		return this.CreateUndistortProcessor();
	}

	private IBitmapProcessor CreateUndistortProcessor()
	{
		CameraUndistorter undistorter = this.CameraParameters.ToUndistort();
		var options = default(CameraUndistorter.RenderOptions);
		options.BorderRed = borderColor[0];
		options.BorderGreen = borderColor[1];
		options.BorderBlue = borderColor[2];
		undistorter.SetRenderOptions(options);
		var converter = new FormatConverter(undistorter);
		IBitmapProcessor processor = converter;
		if (this.GetBitmapFormat() != converter.GetBitmapFormat())
		{
			var formatConverter = new FormatConverter2(new BitmapInfo { Width = this.GetSettingsWidth(), Height = this.GetSettingsHeight(), Format = this.GetBitmapFormat() }, converter.GetBitmapFormat());
			processor = new FilterChain(new IBitmapProcessor[] { formatConverter, converter });
		}
		return processor;
	}
}
