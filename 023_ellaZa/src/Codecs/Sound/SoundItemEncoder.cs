/*
 * Encodes sound items without compression under the SoundUncompressed type id. EncodeItem copies
 * the input to the start of outBuffer and returns its length, and the tail is always empty.
 * IsIdentical is always true because the output bytes equal the input bytes.
 */
using System;
using ellaZa.Format;

namespace ellaZa.Codecs.Sound
{
	public class SoundItemEncoder : IItemEncoder
	{
		private readonly SoundItemHeader header;
		private readonly IDeviceDescriptor deviceDescr;
		private readonly CodecTypeId typeId;

		public SoundItemEncoder(SoundItemHeader header, IDeviceDescriptor deviceDescr = null)
		{
			this.header = header;
			this.deviceDescr = deviceDescr;
			this.typeId = CodecTypeId.SoundUncompressed;
		}

		public ISoundItemHeaderReadonly Header { get { return this.header; } }

		public TrackKind TrackKind { get { return TrackKind.Sound; } }

		public ItemHeader EncodedHeader 
		{ 
			get 
			{ 
				// The header is serialized again on every read of this property.
				return new ItemHeader(this.deviceDescr) {TypeId = (short)this.typeId, Data = this.header.ToBinary()}; 
			} 
		}

		public ItemTail EncodedTail { get { return new ItemTail() ; } }

		public bool IsIdentical { get { return true; } }

		public int EncodeItem(byte[] data, int length, byte[] outBuffer)
		{
			Buffer.BlockCopy (data, 0, outBuffer, 0, length);
			return length;
		}
	}
}
