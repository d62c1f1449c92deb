/*
 * Converts each submitted bitmap into one reusable buffer with 4 bytes per pixel and writes that
 * buffer as a frame to an AVI video stream, with at most one write pending at a time. The
 * constructor picks a converter delegate from the pixel format. Submit waits for the previous
 * asynchronous write, hands the converter to the frame so it fills _frameBuffer, then starts the
 * next write. Release and Dispose both wait for the pending write, and Dispose also disposes the
 * resource given at construction.
 */
using System;
using System.Threading.Tasks;

using SharpAvi.Output;

using cytaRia.Imaging;

internal sealed class AviVideoFrameWriter : IBitmapSink, IFrameSink, IReleasable, IDisposable
{
	private readonly IAviVideoStream _videoStream;

	private readonly BitmapFormat _format;

	private readonly byte[] _frameBuffer;

	private readonly Action<byte[]> _converter;

	private readonly IDisposable _resource;

	private Task _writeTask;

	public AviVideoFrameWriter(IAviVideoStream videoStream, BitmapFormat format, IDisposable resource)
	{
		_videoStream = videoStream;
		_format = format;
		// The buffer is sized at 4 bytes per pixel, e.g. 640x480 gives 1,228,800 bytes, and is
		// shared by every frame.
		_frameBuffer = new byte[videoStream.Width * videoStream.Height * 4];
		_resource = resource;
		if (format != BitmapFormat.Rgb24)
		{
			if (format != BitmapFormat.Bgr24)
			{
				if (format == BitmapFormat.Bgr32)
				{
					_converter = ExchangeTopDownBuffer;
					return;
				}
			}
			else
			{
				_converter = MakeTopDownBuffer;
				return;
			}
		}
		else
		{
			_converter = delegate(byte[] t)
			{
				ImageConverters.RgbToBgr(t, 3, _videoStream.Width * _videoStream.Height, _frameBuffer, 4);
			};
			return;
		}
		// Reached for any format other than Rgb24, Bgr24 and Bgr32.
		throw new NotSupportedException(string.Format(EncryptedResourceLoader.GetString(382320962), format));
	}

	public void Submit(IBitmapInfoProvider frame)
	{
		// The wait must come first: _frameBuffer is shared, and refilling it while the previous
		// WriteFrameAsync may still be reading it would alter that frame.
		WaitFrameWriting();
		frame.Subscribe(_converter);
		_writeTask = _videoStream.WriteFrameAsync(true, _frameBuffer, 0, _frameBuffer.Length);
	}

	private void WaitFrameWriting()
	{
		if (_writeTask != null)
		{
			_writeTask.Wait();
			_writeTask = null;
		}
	}

	/// <summary>
	/// Used for Bgr32 input, which is copied byte for byte; it copies _frameBuffer.Length bytes, so
	/// the source must hold at least width*height*4 bytes.
	/// </summary>
	private void ExchangeTopDownBuffer(byte[] buffer)
	{
		Buffer.BlockCopy(buffer, 0, _frameBuffer, 0, _frameBuffer.Length);
	}

	private void MakeTopDownBuffer(byte[] buffer)
	{
		ImageConverters.BgrToBgr(buffer, 3, _videoStream.Width * _videoStream.Height, _frameBuffer, 4);
	}

	public void Release()
	{
		WaitFrameWriting();
	}

	public void Dispose()
	{
		WaitFrameWriting();
		if (_resource != null)
		{
			_resource.Dispose();
		}
	}
}
