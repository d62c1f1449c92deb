/*
 * Extends the shared image header with a YUV sampling mode. The mode is serialized as an int after
 * the common parameters and determines the computed frame size.
 */
using System;
using System.IO;
using System.Linq;
using cytaRia;
using zalleLixMath;

using ellaZa.Format;

namespace ellaZa.Codecs.ImageLike.Color.Yuv
{
	public class YuvItemHeader : ImageLikeItemHeader, IYuvItemHeaderReadonly
	{
		private static readonly OptionalFieldsDescriptor<YuvItemHeader> optionalFields;

		static YuvItemHeader()
		{
			optionalFields = new OptionalFieldsDescriptor<YuvItemHeader>();
		}

		public YuvSampling YuvSampling 
		{ 
			get; 
			set; 
		}


		public override int ItemDataSizeInBytes 
		{
			get 
			{
				// Yuv422 uses 2 bytes per pixel, so 640 by 480 gives 614,400 bytes. I420 uses 1.5
				// bytes per pixel, computed as W*H*3/2 in integers, so 640 by 480 gives 460,800
				// bytes. Any other sampling throws.
				switch (this.YuvSampling) 
				{
					case YuvSampling.Yuv422:
						return Width * Height * 2;
					case YuvSampling.I420:
						return (Width * Height) * 3 / 2;

					default:
						throw new NotSupportedException(string.Format("YuvSampling '{0}' is not supported here", this.YuvSampling));
				}
			}
		}

		internal override byte[] ToBinary()
		{
			using (var stream = new MemoryStream())
			{
				using (var writer = new BinaryWriter(stream))
				{
					this.WriteCommonImageParameters(writer);
					writer.Write ((int) this.YuvSampling);

					optionalFields.WriteFieldsOf (this, writer);
				}

				return stream.ToArray();
			}
		}

		internal override void FromBinary(byte[] data)
		{
			if (data == null)
				throw new FileFormatException ();

			using (var stream = new MemoryStream(data))
			{
				using (var reader = new BinaryReader(stream))
				{
					this.ReadCommonImageParameters(reader);
					// The value is cast without a range check, so an unknown sampling reads
					// without error and fails only later, when ItemDataSizeInBytes is requested.
					this.YuvSampling = (YuvSampling) reader.ReadInt32();

					optionalFields.ReadFieldsOf (this, reader);
				}
			}
		}

		public override bool Equals(object obj)
		{
			if (!base.Equals (obj))
				return false;

			var other = obj as YuvItemHeader;
			if (object.ReferenceEquals (other, null))
				return false;

			// Sampling and every optional field must match, and only after the base class fields
			// are already equal.
			return this.YuvSampling == other.YuvSampling &&
						optionalFields.FieldsValuesAreEqual (this, other);
		}

		public override int GetHashCode()
		{
			return base.GetHashCode () ^ 
						(int) this.YuvSampling ^ 
						optionalFields.GetHashCodeOfFieldsValues (this);
		}
	}
}
