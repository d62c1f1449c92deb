using System;
using System.Linq;
using cytaRia;
using cytaRia.Imaging;

internal sealed class FrameCompressor : IFrameProvider
{
	private readonly byte[] buffer;

	private readonly IFrameConverter converter;

	private readonly IFrameEncoder encoder;

	private readonly ColorView view;

	private BitmapInfo frameInfo;

	private readonly int bufferSize;

	public FrameCompressor(int bufferSize, IFrameConverter converter, IFrameEncoder encoder)
	{
		this.bufferSize = bufferSize;
		this.buffer = new byte[bufferSize];
		this.converter = converter;
		this.encoder = encoder;
		this.view = new ColorView(bufferSize, converter.GetBitmapFormat());
	}

	private static readonly TraceWriter log = new TraceWriter(EncryptedResourceLoader.GetString(382291788));

	public int GetFrameSize()
	{
		return this.bufferSize;
	}

	public void ProcessFrame(byte[] data)
	{
		try
		{
			BitmapInfo info;
			if (this.converter.Convert(data, 0, data.Length, this.buffer, out info) == this.buffer.Length && this.IsValid(info))
			{
				if (!this.IsValid(this.frameInfo))
				{
					this.frameInfo = info;
				}
				if (AreEqual(this.frameInfo, info))
				{
					this.view.ProcessFrame(this.buffer);
				}
				else
				{
					log.Warning(EncryptedResourceLoader.GetString(382291820));
				}
			}
			else
			{
				log.Warning(EncryptedResourceLoader.GetString(382291592));
			}
		}
		catch (Exception exception)
		{
			log.Warning(exception, EncryptedResourceLoader.GetString(382291592));
		}
	}

	public PixelBufferPair GetBackgroundImage()
	{
		PixelBufferPair image = this.view.GetBackgroundImage();
		return new PixelBufferPair(this.Encode(image.primary), this.Encode(image.secondary));
	}

	private byte[] Encode(byte[] image)
	{
		try
		{
			if (this.IsValid(this.frameInfo))
			{
				int length = this.encoder.EncodeFrame(image, image.Length, this.frameInfo, 100, this.buffer);
				return this.buffer.Take(length).ToArray();
			}
			log.Warning(EncryptedResourceLoader.GetString(382291621));
		}
		catch (Exception exception)
		{
			log.Warning(exception, EncryptedResourceLoader.GetString(382291666));
		}
		log.Information(EncryptedResourceLoader.GetString(382291458));
		return Array.Empty<byte>();
	}

	private bool IsValid(BitmapInfo info)
	{
		if (info.Width <= 0 || info.Height <= 0)
		{
			return false;
		}
		return info.Format == this.converter.GetBitmapFormat();
	}

	private static bool AreEqual(BitmapInfo first, BitmapInfo second)
	{
		if (first.Width != second.Width || first.Height != second.Height)
		{
			return false;
		}
		return first.Format == second.Format && first.Stride == second.Stride;
	}
}
