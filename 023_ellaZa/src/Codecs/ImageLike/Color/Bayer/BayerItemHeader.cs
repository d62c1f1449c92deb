/*
 * Represents the header of a Bayer-pattern image item: the base class's common image parameters, a
 * BayerPattern code and the optional fields of a shared descriptor. ToBinary and FromBinary write
 * and read these three parts in the same fixed order. FromBinary also rejects dimensions whose
 * frame size would not fit in an int. Equality and hashing extend the base versions with the
 * pattern and the optional field values.
 */
namespace ellaZa.Codecs.ImageLike.Color.Bayer
{
    public class BayerItemHeader : ImageLikeItemHeader, IBayerItemHeaderReadonly
    {
        /// <summary>
        /// Shared by all instances; this class registers no fields on it.
        /// </summary>
        private static readonly OptionalFieldsDescriptor<BayerItemHeader> optionalFields =
            new OptionalFieldsDescriptor<BayerItemHeader>();

        public BayerPattern BayerPattern { get; set; }

        /// <summary>
        /// One byte per pixel, e.g. 640 × 480 gives 307200 bytes.
        /// </summary>
        public override int ItemDataSizeInBytes => (Width*Height);

        internal override byte[] ToBinary()
        {
            using (var ms = new System.IO.MemoryStream())
            {
                using (var bw = new System.IO.BinaryWriter(ms))
                {
                    WriteCommonImageParameters(bw);
                    bw.Write((int)BayerPattern);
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
                    BayerPattern = (BayerPattern)br.ReadInt32();
                    // The long cast keeps the check from wrapping: 50000 × 50000 = 2,500,000,000
                    // exceeds int.MaxValue and is rejected rather than becoming a negative size.
                    if (Width < 0 || Height < 0 ||
                        (long)Width * Height > int.MaxValue)
                    {
                        throw new FileFormatException();
                    }

                    optionalFields.ReadFieldsOf(this, br);
                }
            }
        }

        public override bool Equals(object obj)
        {
            if (!base.Equals(obj))
            {
                return false;
            }

            var other = obj as BayerItemHeader;
            if (ReferenceEquals(other, null))
            {
                return false;
            }

            return
               BayerPattern == other.BayerPattern &&
               optionalFields.FieldsValuesAreEqual(this, other);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode()
                   ^ ((int)BayerPattern)
                   ^ optionalFields.GetHashCodeOfFieldsValues(this);
        }
    }
}
