/*
 * Holds the JPEG part of an image item header: the shared image parameters from the base class
 * plus an optional compression quality. These are serialized together with any optional fields
 * registered on the static descriptor.
 */
using System;
using System.IO;
using System.Linq;
using cytaRia;
using zalleLixMath;

using ellaZa.Format;

namespace ellaZa.Codecs.ImageLike.Color.Jpeg
{
	public class JpegItemHeader : ImageLikeItemHeader, IJpegItemHeaderReadonly
	{
		private static readonly OptionalFieldsDescriptor<JpegItemHeader> optionalFields;

		private int? compressionQualityFrom1To100;

		static JpegItemHeader()
		{
			optionalFields = new OptionalFieldsDescriptor<JpegItemHeader>();
		}

		public int? CompressionQualityFrom1To100 
		{ 
			get 
			{ 
				return this.compressionQualityFrom1To100; 
			} 
			set 
			{ 
				this.compressionQualityFrom1To100 = value; 
			} 
		}

		public override int ItemDataSizeInBytes 
		{ 
			get 
			{
				// Three bytes per pixel, so 640 by 480 gives 921,600.
				return Width * Height * 3;
			} 
		}

		internal override byte[] ToBinary()
		{
			using (var stream = new MemoryStream ())
			{
				using (var writer = new BinaryWriter (stream))
				{
					this.WriteCommonImageParameters (writer);
					// A missing quality is written as -1, after the common image parameters and
					// before the optional fields block.
					writer.Write (this.CompressionQualityFrom1To100 ?? -1);

					optionalFields.WriteFieldsOf (this, writer);
				}

				return stream.ToArray ();
			}
		}

		internal override void FromBinary(byte[] data)
		{
			if (data == null)
				throw new FileFormatException ();

			using (var stream = new MemoryStream (data))
			{
				using (var reader = new BinaryReader(stream))
				{
					this.ReadCommonImageParameters(reader);
					this.CompressionQualityFrom1To100 = reader.ReadInt32 ();
					// Any negative value read back becomes null, so a null quality survives the
					// round trip through -1. A stored zero stays zero.
					if (this.CompressionQualityFrom1To100 < 0 && this.CompressionQualityFrom1To100.HasValue)
						this.CompressionQualityFrom1To100 = null;

					optionalFields.ReadFieldsOf (this, reader);
				}
			}
		}

		public override bool Equals(object obj)
		{
			if (!base.Equals (obj))
				return false;

			var other = obj as JpegItemHeader;
			if (object.ReferenceEquals (other, null))
				return false;

			// Null is compared as 0 and HasValue is compared as well, so a null quality and a
			// quality of 0 are not equal.
			return (this.CompressionQualityFrom1To100 ?? 0) == (other.CompressionQualityFrom1To100 ?? 0) &&
						this.CompressionQualityFrom1To100.HasValue == other.CompressionQualityFrom1To100.HasValue &&
						optionalFields.FieldsValuesAreEqual (this, other);
		}

		public override int GetHashCode()
		{
			return base.GetHashCode () ^ 
						(this.CompressionQualityFrom1To100 ?? -1) ^
 						optionalFields.GetHashCodeOfFieldsValues (this);
		}
	}
}
