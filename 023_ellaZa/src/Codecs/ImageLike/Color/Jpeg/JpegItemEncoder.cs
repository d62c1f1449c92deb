/*
 * Produces JPEG color items in one of two ways: the first constructor compresses raw bitmaps
 * through an injected IJpegCompressor, and the second copies data that is already JPEG byte for
 * byte. Both paths run through the single encodeAction delegate, so frames and the header's
 * background images are handled the same way. EncodedHeader builds the container header on demand.
 * It encodes the background mean and max into the serialized copy, and the caller's header keeps
 * its original images.
 */
using System;
using System.Linq;
using ellaZa.Format;

namespace ellaZa.Codecs.ImageLike.Color.Jpeg
{
	public class JpegItemEncoder : IImageLikeItemEncoder, IItemEncoder
	{
		private readonly JpegItemHeader header;
		private readonly ImageLikeItemTail tail = new ImageLikeItemTail();
		private readonly IDeviceDescriptor deviceDescr;
		private readonly EncodeAction encodeAction;
		private readonly CodecTypeId typeId;

		public JpegItemEncoder(JpegItemHeader header, BitmapFormat format, IJpegCompressor compressor, IDeviceDescriptor deviceDescr = null)
		{
			this.header = header;
			this.deviceDescr = deviceDescr;
			this.typeId = CodecTypeId.Jpeg;

			var bitmapInfo = new BitmapInfo()
			{
				Width = header.Width,
				Height = header.Height,
				Format = format
			};

			this.IsIdentical = false;
			// The lambda reads the header's quality on every call, so changing the header later
			// affects later frames. A null quality means 100.
			this.encodeAction = (data, length, outBuffer) => compressor.Compress (data, length, bitmapInfo, header.CompressionQualityFrom1To100 ?? 100, outBuffer);
		}

		public JpegItemEncoder(JpegItemHeader header, IDeviceDescriptor deviceDescr = null)
		{
			this.header = header;
			this.deviceDescr = deviceDescr;
			this.typeId = CodecTypeId.Jpeg;

			this.IsIdentical = true;
			// In identical mode the output is a plain copy of the first length bytes, so
			// backgrounds are stored unchanged as well.
			this.encodeAction = (data, length, outBuffer) => 
			{
				Buffer.BlockCopy (data, 0, outBuffer, 0, length);
				return length;

			};
		}

		public bool IsIdentical 
		{ 
			get; 
			private set; 
		}


		public TrackKind TrackKind 
		{ 
			get 
			{ 
				return TrackKind.Color;
			} 
		}

		public IJpegItemHeaderReadonly Header 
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

		public ItemHeader EncodedHeader 
		{ 
			get 
			{
				return this.CreateItemHeader(this.deviceDescr);
			} 
		}

		public ItemTail EncodedTail 
		{ 
			get 
			{ 
				return new ItemTail {Data = this.tail.ToBinary () }; 
			} 
		}
  
		public int EncodeItem(byte[] data, int length, byte[] outBuffer)
		{
			return encodeAction (data, length, outBuffer);
		}

		private ItemHeader CreateItemHeader(IDeviceDescriptor deviceDescr) 
		{
			// The original background is restored in finally, so a failing ToBinary still leaves
			// the header holding its raw images.
			var oldBackground = this.header.Background;
			try
			{
				this.header.Background = new BackgroundData(EncodeBackground(this.header.Background.Mean),
					EncodeBackground(this.header.Background.Max));

				return new ItemHeader(deviceDescr) 
				{
					TypeId = (short) this.typeId, 
					Data = this.header.ToBinary ()
				};
			}
			finally
			{
				this.header.Background = oldBackground;
			}
		}

		private byte[] EncodeBackground(byte[] data)
		{
			if (data != null && data.Length != 0)
			{
				// The output buffer is twice the input size, and only the byte count the encoder
				// reports is kept.
				var outBuffer = new byte[data.Length * 2];
				var length = this.EncodeItem(data, data.Length, outBuffer);
				return outBuffer.Take (length).ToArray ();
			}

			return null;
		}

		private delegate int EncodeAction(byte[] data, int length, byte[] outBuffer);
	}
}
