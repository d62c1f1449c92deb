/*
 * Decodes uncompressed sound items: the header is parsed from the raw data, the tail is ignored,
 * and each item is copied unchanged.
 */
using System;
using ellaZa.Format;

namespace ellaZa.Codecs.Sound
{
	public class SoundItemDecoder : IItemDecoder
	{
		private readonly SoundItemHeader header;
		public readonly short TypeId;

		public SoundItemDecoder(IItemHeaderReadonly rawItemHeader, IDataReadonly rawItemTail)
		{
			this.header = new SoundItemHeader ();
			this.header.FromBinary (rawItemHeader.Data);
			TypeId = rawItemHeader.TypeId;
		}

		public ISoundItemHeaderReadonly Header { get { return this.header; } }

		public int DecodeItem(byte[] data, int offset, int length, byte[] outBuffer)
		{
			// The bytes are copied to the start of outBuffer, and the returned count equals the
			// input length.
			Buffer.BlockCopy (data, offset, outBuffer, 0, length);
			return length;
		}
	}
}
