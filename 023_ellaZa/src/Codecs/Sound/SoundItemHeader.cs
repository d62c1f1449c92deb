/*
 * Describes a sound track's format, made of channel count, sample rate and bytes per channel. It
 * serializes them as three ints followed by the optional fields block.
 */
using System.IO;
using System.Linq;
using zalleLixMath;

namespace ellaZa.Codecs.Sound
{
	public class SoundItemHeader : ISoundItemHeaderReadonly
	{
		private const int MAX_ITEM_LENGTH_IN_SECONDS = 3;
		private static readonly OptionalFieldsDescriptor<SoundItemHeader> optionalFields;

		public int Channels { get; set; }
		public int FrequencyHz { get; set; }
		public int BytesPerChannel { get; set; }

		public int MaxItemSizeInBytes 
		{ 
			get 
			{ 
				// Caps an item at three seconds of audio. For example, 2 channels at 2 bytes and
				// 48,000 Hz give 2 * 2 * 48000 * 3 = 576,000 bytes.
				return this.Channels * this.BytesPerChannel * this.FrequencyHz * MAX_ITEM_LENGTH_IN_SECONDS; 
			} 
		}

		static SoundItemHeader()
		{
			optionalFields = new OptionalFieldsDescriptor<SoundItemHeader>();
		}

		internal byte[] ToBinary()
		{
			using (var stream = new MemoryStream ())
			{
				using (var writer = new BinaryWriter (stream))
				{
					writer.Write (this.Channels);
					writer.Write (this.FrequencyHz);
					writer.Write (this.BytesPerChannel);

					optionalFields.WriteFieldsOf (this, writer);
				}

				return stream.ToArray ();
			}
		}

		internal void FromBinary(byte[] data)
		{
			// A null header is a format error rather than an empty header.
			if (data == null)
				throw new FileFormatException ();

			using (var stream = new MemoryStream (data))
			{
				using (var reader = new BinaryReader (stream))
				{
					// The three ints are read in the same order ToBinary writes them, before the
					// optional fields block.
					this.Channels = reader.ReadInt32 ();
					this.FrequencyHz = reader.ReadInt32 ();
					this.BytesPerChannel = reader.ReadInt32 ();

					optionalFields.ReadFieldsOf (this, reader);
				}
			}
		}

		public override bool Equals(object obj)
		{
			var other = obj as SoundItemHeader;
			if (object.ReferenceEquals (other, null))
				return false;

			// Every property and every optional field must match. Objects of any other type are
			// never equal.
			return this.Channels == other.Channels &&
						this.FrequencyHz == other.FrequencyHz &&
						this.BytesPerChannel == other.BytesPerChannel &&
						optionalFields.FieldsValuesAreEqual (this, other);
		}

		public override int GetHashCode()
		{
			return this.Channels ^ 
						this.FrequencyHz ^
						this.BytesPerChannel ^
						optionalFields.GetHashCodeOfFieldsValues (this);
		}
	}
}
