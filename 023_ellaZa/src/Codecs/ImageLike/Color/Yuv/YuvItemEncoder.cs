/*
 * Encodes YUV color items either uncompressed or, when the frames have had their background
 * subtracted, with LZ4. The constructor flag fixes both the compressor and the type id written
 * into EncodedHeader, and the matching decoder uses that id to choose its decompressor. This
 * encoder writes the LZ4 subtracted id but never the LZF one.
 */
using ellaZa.Format;
using ellaZa.Tools;

namespace ellaZa.Codecs.ImageLike.Color.Yuv
{
	public class YuvItemEncoder : IImageLikeItemEncoder, IItemEncoder
	{
		private readonly YuvItemHeader header;
		private readonly ImageLikeItemTail tail = new ImageLikeItemTail();
		private readonly IDeviceDescriptor deviceDescr;
		private readonly IDataCompressor compressor;
		private readonly CodecTypeId typeId;

		public YuvItemEncoder(bool isBackgroundSubtracted, YuvItemHeader header, IDeviceDescriptor deviceDescr = null)
		{
			this.header = header;
			this.deviceDescr = deviceDescr;
			this.typeId = isBackgroundSubtracted ? CodecTypeId.YuvSubtractedBackgroundLz4 : 
				CodecTypeId.YuvUncompressed;

			this.compressor = isBackgroundSubtracted ? (IDataCompressor)new LZ4() : new DummyCompressor();
		}

		public bool IsIdentical 
		{ 
			get 
			{ 
				// Only the uncompressed type id reports identical output.
				return this.typeId == CodecTypeId.YuvUncompressed; 
			} 
		}

		public ellaZa.Format.TrackKind TrackKind 
		{ 
			get 
			{ 
				return ellaZa.Format.TrackKind.Color; 
			} 
		}

		public IYuvItemHeaderReadonly Header 
		{ 
			get 
			{ 
				return this.header; 
			} 
		}

		public ImageLikeItemTail Tail 
		{ 
			get 
			{ 
				return this.tail; 
			} 
		}

		public ellaZa.Format.ItemHeader EncodedHeader 
		{ 
			get 
			{
				return new ellaZa.Format.ItemHeader(this.deviceDescr) 
				{
					TypeId = (short) this.typeId, 
					Data = this.header.ToBinary ()
				};
			} 
		}

		public ellaZa.Format.ItemTail EncodedTail 
		{ 
			get 
			{ 
				return new ellaZa.Format.ItemTail {Data = this.tail.ToBinary () }; 
			} 
		}

		public int EncodeItem(byte[] data, int length, byte[] outBuffer)
		{
			// Input is always read from offset 0, and the full length of outBuffer is the
			// compressor's output limit.
			return this.compressor.Compress (data, 0, length, outBuffer, outBuffer.Length);
		}
	}
}
