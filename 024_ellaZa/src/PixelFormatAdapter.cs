/*
 * Adapts incoming raw frames in one pixel format to a bitmap view, either unchanged or converted
 * to Bgr32. The constructor picks one of two inner sources: a converter that copies each frame
 * into its own Bgr32 image with the channels reordered, or a pass-through that wraps the latest
 * frame. SetBuffer pushes a frame into the chosen source, and GetBitmapFrame and GetPixelFormat
 * read back through it. GetBufferFrame creates a frame sized for one source-format image.
 */
using System;
using System.Threading;
using cytaRia.Imaging;

internal sealed class PixelFormatAdapter : global::IBitmapSource
{
	/// <summary>
	/// Byte length of one frame in the source format, computed as width × height × bytes per pixel.
	/// At 3 bytes per pixel, a 640×480 frame needs 921,600 bytes.
	/// </summary>
	private readonly int frameSize;
	private readonly IBitmapSource converter;

	public PixelFormatAdapter(IFrameMetadata metadata, BitmapFormat sourceFormat, BitmapFormat targetFormat = BitmapFormat.Bgr32)
	{
		frameSize = metadata.GetWidth() * metadata.GetHeight() * BitmapFormatExtensions.BytesPerPixel(sourceFormat);
		if (sourceFormat != targetFormat)
		{
			converter = new ColorSwapConverter(metadata.GetWidth(), metadata.GetHeight(), sourceFormat, targetFormat);
		}
		else
		{
			converter = new DirectBitmapSource(metadata.GetWidth(), metadata.GetHeight(), sourceFormat);
		}
	}

	public IBufferFrame GetBufferFrame()
	{
		return new SharedFrameBuffer(frameSize);
	}

	public BitmapFormat GetPixelFormat()
	{
		// Returns the target format when converting and the source format when passing through.
		return converter.GetBuffer().GetBitmapInfo().Format;
	}

	public IBitmapFrame GetBitmapFrame()
	{
		return converter.GetBuffer();
	}

	public void SetBuffer(IBufferFrame frame)
	{
		converter.Process(frame);
	}

	private sealed class ColorSwapConverter : IBitmapSource
	{
		private readonly ImageSource image;
		private readonly Action<byte[], byte[]> convert;

		public ColorSwapConverter(int width, int height, BitmapFormat sourceFormat, BitmapFormat targetFormat)
		{
			image = new ImageSource(width, height, targetFormat);
			// Only Bgr32 output is handled, so any other target format makes construction throw.
			if (targetFormat != BitmapFormat.Bgr32)
			{
				throw new NotSupportedException(string.Format(StringLookup.rd(-1322483803), targetFormat));
			}
			switch (sourceFormat)
			{
				case BitmapFormat.Rgb24:
					convert = ConvertFromRgb;
					return;
				case BitmapFormat.Bgr24:
					convert = ConvertFromBgr;
					return;
				default:
					throw new NotSupportedException(string.Format(StringLookup.rd(-1322483748), sourceFormat));
			}
		}

		public IBitmapFrame GetBuffer()
		{
			return image;
		}

		public void Process(IBufferFrame frame)
		{
			byte[] source = frame.GetBuffer();
			// The nested finally blocks release the target image first and then the source frame,
			// even if the conversion throws.
			try
			{
				byte[] target = image.GetBuffer();
				try
				{
					convert(source, target);
				}
				finally
				{
					image.Unlock();
				}
			}
			finally
			{
				frame.Unlock();
			}
		}

		private void ConvertFromBgr(byte[] source, byte[] target)
		{
			ImageConverters.BgrToBgr(source, BitmapFormatExtensions.BytesPerPixel(BitmapFormat.Bgr24), image.GetBitmapInfo().Width * image.GetBitmapInfo().Height, target, BitmapFormatExtensions.BytesPerPixel(image.GetBitmapInfo().Format));
		}

		private void ConvertFromRgb(byte[] source, byte[] target)
		{
			ImageConverters.RgbToBgr(source, BitmapFormatExtensions.BytesPerPixel(BitmapFormat.Rgb24), image.GetBitmapInfo().Width * image.GetBitmapInfo().Height, target, BitmapFormatExtensions.BytesPerPixel(image.GetBitmapInfo().Format));
		}
	}

	/// <summary>
	/// Copies nothing: it wraps the latest incoming frame, which is then read in place under a
	/// lock.
	/// </summary>
	private sealed class DirectBitmapSource : IBitmapSource
	{
		private readonly SyncBitmapBuffer buffer;

		public DirectBitmapSource(int width, int height, BitmapFormat format)
		{
			buffer = new SyncBitmapBuffer(width, height, format);
		}

		public IBitmapFrame GetBuffer()
		{
			return buffer;
		}

		public void Process(IBufferFrame frame)
		{
			buffer.SetInnerBuffer(frame);
		}

		internal sealed class SyncBitmapBuffer : IBitmapFrame, IBufferFrame
		{
			private IBufferFrame inner;
			private BitmapInfo bitmapInfo;
			private readonly object sync = new object();

			public SyncBitmapBuffer(int width, int height, BitmapFormat format)
			{
				BitmapInfo info = default(BitmapInfo);
				info.Width = width;
				info.Height = height;
				info.Format = format;
				bitmapInfo = info;
			}

			public void SetInnerBuffer(IBufferFrame frame)
			{
				lock (sync)
				{
					inner = frame;
				}
			}

			public BitmapInfo GetBitmapInfo()
			{
				return bitmapInfo;
			}

			/// <summary>
			/// Enters the monitor and keeps it after returning, so the caller holds the lock until
			/// Unlock. The lock is released here only when reading the inner buffer throws, which
			/// includes the case where no frame has been set yet.
			/// </summary>
			public byte[] GetBuffer()
			{
				Monitor.Enter(sync);
				try
				{
					return inner.GetBuffer();
				}
				catch (Exception)
				{
					Monitor.Exit(sync);
					throw;
				}
			}

			/// <summary>
			/// Must follow a successful GetBuffer on the same thread, because Monitor.Exit throws
			/// SynchronizationLockException when the thread does not own the lock.
			/// </summary>
			public void Unlock()
			{
				inner.Unlock();
				Monitor.Exit(sync);
			}

			public void UseBuffer(Action<byte[]> action)
			{
				lock (sync)
				{
					inner.UseBuffer(action);
				}
			}
		}
	}

	private interface IBitmapSource
	{
		IBitmapFrame GetBuffer();

		void Process(IBufferFrame frame);
	}
}
