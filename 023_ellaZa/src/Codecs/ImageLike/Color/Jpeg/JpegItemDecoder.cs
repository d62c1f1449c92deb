/*
 * Reads a JPEG item header and an optional tail from raw container data, then uses an injected
 * IJpegDecompressor to turn compressed frames back into bitmaps. The constructor parses the header
 * first and stores the decompressor. It then decompresses the background mean and max images held
 * in the header and puts the raw bitmaps back, so Background returns pixels rather than JPEG
 * bytes. Frames and backgrounds both go through DecodeItem, which rejects any result whose
 * reported width or height differs from the header.
 */
using System.IO;
using System.Linq;
using ellaZa.Format;

namespace ellaZa.Codecs.ImageLike.Color.Jpeg
{
	public class JpegItemDecoder : IImageLikeItemDecoder, IItemDecoder
	{
		private readonly JpegItemHeader header;
		private readonly ImageLikeItemTail tail;
		private readonly IJpegDecompressor decompressor;

		public readonly CodecTypeId TypeId;

		public JpegItemDecoder(IItemHeaderReadonly rawItemHeader, IDataReadonly rawItemTail, IJpegDecompressor decompressor)
		{
			this.header = new JpegItemHeader ();
			this.header.FromBinary (rawItemHeader.Data);
			this.decompressor = decompressor;
			this.tail = new ImageLikeItemTail ();

			// A null or empty tail is not parsed, and the tail keeps its defaults.
			if (rawItemTail.Data != null && rawItemTail.Data.Length != 0)
			{
				this.tail.FromBinary (rawItemTail.Data);
			}

			this.TypeId = (CodecTypeId)rawItemHeader.TypeId;

			// This must run last, because it needs the parsed width and height and the
			// decompressor assigned above.
			this.DecodeBackground ();
		}

		public IJpegItemHeaderReadonly Header { get { return this.header; } }

		IImageLikeItemHeaderReadonly IImageLikeItemDecoder.Header { get { return this.Header; } }

		public IImageLikeItemTailReadonly Tail { get { return this.tail; } }

		private void DecodeBackground()
		{
			this.header.Background = new BackgroundData(this.DecodeBackground(this.header.Background.Mean), 
				this.DecodeBackground(this.header.Background.Max));
		}

		private byte[] DecodeBackground(byte[] data)
		{
			if (data != null && data.Length != 0)
			{
				var bitmap = new BitmapInfo
				{
					Width = this.header.Width,
					Height = this.header.Height,
					Format = this.BitmapFormat
				};

				// The buffer size comes from the header's width and height and the decompressor's
				// output format. A decoded count that does not fill it exactly is a format error.
				var backgroundBuffer = new byte[bitmap.ImageSizeInBytes];
				var outCount = this.DecodeItem(data, 0, data.Length, backgroundBuffer);
				if (outCount != backgroundBuffer.Length)
					throw new FileFormatException ();

				return backgroundBuffer;
			}

			return null;
		}

		public int DecodeItem(byte[] data, int offset, int length, byte[] outBuffer)
		{
			var realFormat = new BitmapInfo();
			var decompressedCount = this.decompressor.Decompress(data, offset, length, outBuffer, out realFormat);
			// The decompressor reports the dimensions it actually found, so a frame of the wrong
			// size fails here instead of being copied into a mismatched buffer.
			if (realFormat.Width != this.header.Width || realFormat.Height != this.header.Height)
				throw new FileFormatException();

			return decompressedCount;
		}

		public BitmapFormat BitmapFormat { get { return this.decompressor.OutputFormat; } }

		public bool IsBackgroundSubtracted { get { return false; } }

		public BackgroundData Background { get { return this.header.Background; } }

		public int ItemWidth { get { return this.header.Width; } }

		public int ItemHeight { get { return this.header.Height; } }

		public int ItemDataSizeInBytes
		{ 
			get 
			{ 
				// For example, if BytesPerPixel returns 3, a 640 by 480 item gives 3 * 640 * 480 =
				// 921,600 bytes.
				return this.BitmapFormat.BytesPerPixel () * this.ItemWidth * this.ItemHeight; 
			} 
		}
	}
}
