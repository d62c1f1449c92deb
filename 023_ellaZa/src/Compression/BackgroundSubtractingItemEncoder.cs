/*
 * Wraps another image encoder so that each frame first has its background removed by an
 * IBackgroundSubtractor and is then encoded by the inner encoder. Header, tail and track kind come
 * directly from the inner encoder.
 */
using ellaZa.Format;
using ellaZa.Background;

namespace ellaZa.Compression
{
	public class BackgroundSubtractingItemEncoder : Codecs.ImageLike.IImageLikeItemEncoder
	{
		private readonly Codecs.ImageLike.IImageLikeItemEncoder encoder;
		private readonly IBackgroundSubtractor subtractor;
		private readonly byte[] buffer;

		/// <summary>
		/// Always false, because the bytes handed on differ from the caller's input after
		/// subtraction.
		/// </summary>
		public bool IsIdentical { get { return false; } }

		public Format.TrackKind TrackKind { get { return this.encoder.TrackKind; } }

		public Codecs.ImageLike.ImageLikeItemTail Tail { get { return this.encoder.Tail; } }

		public ItemHeader EncodedHeader
		{
			get { return this.encoder.EncodedHeader; }
		}

		public ItemTail EncodedTail { get { return this.encoder.EncodedTail; } }

		public int EncodeItem(byte[] data, int length, byte[] outBuffer)
		{
			// The scratch buffer is sized once from the background mean, and it is reused and
			// overwritten on every call.
			this.subtractor.Subtract (data, length, buffer);
			return this.encoder.EncodeItem (buffer, length, outBuffer);
		}

		public BackgroundSubtractingItemEncoder(Codecs.ImageLike.IImageLikeItemEncoder encoder, 
			IBackgroundSubtractor subtractor)
		{
			this.encoder = encoder;
			this.subtractor = subtractor;
			this.buffer = new byte[subtractor.Background.Mean.Length];
		}
	}
}
