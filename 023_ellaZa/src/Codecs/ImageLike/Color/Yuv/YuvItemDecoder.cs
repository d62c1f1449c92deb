/*
 * Decodes YUV color items and picks the decompressor from the item's type id: LZ4 or LZF for the
 * two background-subtracted ids, and DummyCompressor for any other id. The chosen compressor is
 * wrapped in FixedSizeDataCompressorWrapper with the frame size the header computes, so the header
 * must be parsed before that step.
 */
using ellaZa.Format;
using ellaZa.Tools;

namespace ellaZa.Codecs.ImageLike.Color.Yuv
{
	public class YuvItemDecoder : IImageLikeItemDecoder, IItemDecoder
	{
		private readonly YuvItemHeader header;
		private readonly ImageLikeItemTail tail;
		private readonly IDataCompressor compressor;

		public readonly CodecTypeId TypeId;

		public YuvItemDecoder(IItemHeaderReadonly rawItemHeader, IDataReadonly rawItemTail)
		{
			this.header = new YuvItemHeader ();
			this.header.FromBinary (rawItemHeader.Data);
			this.tail = new ImageLikeItemTail ();

			if (rawItemTail.Data != null && rawItemTail.Data.Length != 0)
			{
				this.tail.FromBinary (rawItemTail.Data);
			}

			this.TypeId = (CodecTypeId)rawItemHeader.TypeId;
			switch (this.TypeId)
			{
				case CodecTypeId.YuvSubtractedBackgroundLz4:
					this.compressor = new LZ4 ();
					break;
				case CodecTypeId.YuvSubtractedBackgroundLzf:
					this.compressor = new LZF ();
					break;
				default:
					this.compressor = new DummyCompressor ();
					break;
			}

			// ItemDataSizeInBytes throws NotSupportedException for samplings other than Yuv422 and
			// I420, so such items fail here during construction.
			this.compressor = new FixedSizeDataCompressorWrapper (this.compressor, this.header.ItemDataSizeInBytes);
		}

		public IYuvItemHeaderReadonly Header { get { return this.header; } }

		IImageLikeItemHeaderReadonly IImageLikeItemDecoder.Header { get { return this.Header; } }

		public IImageLikeItemTailReadonly Tail { get { return this.tail; } }

		public int DecodeItem(byte[] data, int offset, int length, byte[] outBuffer)
		{
			// The whole length of outBuffer is passed as the output capacity.
			return this.compressor.Decompress (data, offset, length, outBuffer, outBuffer.Length);
		}

		public BitmapFormat BitmapFormat { get { return BitmapFormat.Unknown; } }

		/// <summary>
		/// True only for the LZF and LZ4 subtracted ids. Every other type id reports false.
		/// </summary>
		public bool IsBackgroundSubtracted { get { return this.TypeId == CodecTypeId.YuvSubtractedBackgroundLzf || 
					this.TypeId == CodecTypeId.YuvSubtractedBackgroundLz4; } }

		public BackgroundData Background { get { return this.header.Background; } }

		public int ItemWidth { get { return this.header.Width; } }

		public int ItemHeight { get { return this.header.Height; } }

		public int ItemDataSizeInBytes { get { return this.header.ItemDataSizeInBytes; } }
	}
}
