/*
 * Represents a color bitmap item's header: the common image parameters, a BitmapFormat code and
 * optional fields, serialized in that order. FromBinary validates the frame size derived from
 * width, height and the format's bytes per pixel before it reads the optional fields. Equality and
 * hashing add the format and optional field values to the base comparison.
 */
namespace ellaZa.Codecs.ImageLike.Color.Bitmap
{
    public class BitmapItemHeader : ImageLikeItemHeader, IBitmapItemHeaderReadonly
    {
        private static readonly OptionalFieldsDescriptor<BitmapItemHeader> optionalFields =
            new OptionalFieldsDescriptor<BitmapItemHeader>();

        public BitmapFormat BitmapFormat { get; set; }

        /// <summary>
        /// E.g. 640 × 480 with a format of 3 bytes per pixel gives 921600 bytes.
        /// </summary>
        public override int ItemDataSizeInBytes =>
            Width*Height*BitmapFormat.BytesPerPixel();

        internal override byte[] ToBinary()
        {
            using (var ms = new System.IO.MemoryStream())
            {
                using (var bw = new System.IO.BinaryWriter(ms))
                {
                    WriteCommonImageParameters(bw);
                    bw.Write((int) BitmapFormat);
                    optionalFields.WriteFieldsOf(this, bw);
                }

                return ms.ToArray();
            }
        }

        internal override void FromBinary(byte[] data)
        {
            if (data == null)
            {
                throw new FileFormatException();
            }

            using (var ms = new System.IO.MemoryStream(data))
            {
                using (var br = new System.IO.BinaryReader(ms))
                {
                    ReadCommonImageParameters(br);
                    BitmapFormat = (BitmapFormat)br.ReadInt32();
                    var bytesPerPixel = BitmapFormat.BytesPerPixel();
                    // A negative format code gives a negative bytes-per-pixel, which is rejected.
                    // The long product stops large sizes from wrapping, so 1920 × 1080 × 4 =
                    // 8294400 passes while 30000 × 30000 × 3 is rejected.
                    if (Width < 0 || Height < 0 || bytesPerPixel < 0 ||
                        (long)Width * Height * bytesPerPixel > int.MaxValue)
                    {
                        throw new FileFormatException();
                    }

                    optionalFields.ReadFieldsOf(this, br);
                }
            }
        }

        public override bool Equals(object obj)
        {
            // Base equality runs first, so mismatched common parameters end the check early.
            if (!base.Equals(obj))
            {
                return false;
            }

            var other = obj as BitmapItemHeader;
            if (ReferenceEquals(other, null))
            {
                return false;
            }

            return
                BitmapFormat == other.BitmapFormat &&
                optionalFields.FieldsValuesAreEqual(this, other);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode() 
                ^ ((int)BitmapFormat)
                ^ optionalFields.GetHashCodeOfFieldsValues(this);
        }
   }
}
