/*
 * Represents a depth item's header: the common image parameters, a frame size of two bytes per
 * pixel and one optional field, id 1, holding a seven-coefficient depth-to-color approximation.
 * ToBinary writes the common parameters and then the optional fields. FromBinary reads them in the
 * same order and checks the frame size in between. The static constructor registers the field's
 * serializer and parser with the shared descriptor, whose methods the serialization, equality and
 * hash code all call.
 */
using System;
using System.IO;
using zalleLixDepthSensorCalibration;

namespace ellaZa.Codecs.ImageLike.Depth
{
    public class DepthItemHeader : ImageLikeItemHeader, IDepthItemHeaderReadonly
    {
        private static readonly OptionalFieldsDescriptor<DepthItemHeader> optionalFields =
            new OptionalFieldsDescriptor<DepthItemHeader>();

        /// <summary>
        /// Runs once before the class is first used, so the field is registered before any header
        /// is written or read.
        /// </summary>
        static DepthItemHeader()
        {
            // The getter turns null into zero bytes and the setter turns zero bytes back into
            // null, so an absent approximation round-trips.
            optionalFields.RegisterField(1, /*DepthToColorApproximation*/
                h => GetBytes(h.DepthToColorApproximation),
                (h, data) => h.DepthToColorApproximation = ToDepthToColorApproximation(data));
        }

        public override int ItemDataSizeInBytes => Width*Height*2;
        public IDepthToColorApproximation DepthToColorApproximation { get; set; }

        internal override byte[] ToBinary()
        {
            using (var ms = new MemoryStream())
            {
                using (var bw = new BinaryWriter(ms))
                {
                    // Unlike the bitmap and Bayer headers, no format code follows; the pixel size
                    // is fixed at two bytes.
                    WriteCommonImageParameters(bw);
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

            using (var ms = new MemoryStream(data))
            {
                using (var br = new BinaryReader(ms))
                {
                    ReadCommonImageParameters(br);
                    // The long product keeps the check from wrapping: 40000 × 30000 × 2 =
                    // 2,400,000,000 is rejected.
                    if (Width < 0 || Height < 0 ||
                        (long)Width * Height * 2 > int.MaxValue)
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

            var other = obj as DepthItemHeader;
            if (ReferenceEquals(other, null))
            {
                return false;
            }
          
            // Only the optional fields remain to compare after the base check.
            return optionalFields.FieldsValuesAreEqual(this, other);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode() ^ optionalFields.GetHashCodeOfFieldsValues(this);
        }

        private static byte[] GetBytes(IDepthToColorApproximation depthToColorApproximation)
        {
            if (depthToColorApproximation == null)
            {
                return new byte[0];
            }

            using (var ms = new MemoryStream())
            {
                using (var bw = new BinaryWriter(ms))
                {
                    // ToDepthToColorApproximation reads these back with ReadDouble in this same
                    // order, so order and types must stay matched.
                    bw.Write(depthToColorApproximation.DepthCoefficient);
                    bw.Write(depthToColorApproximation.HorizontalOffset);
                    bw.Write(depthToColorApproximation.HorizontalXCoefficient);
                    bw.Write(depthToColorApproximation.HorizontalYCoefficient);
                    bw.Write(depthToColorApproximation.VerticalOffset);
                    bw.Write(depthToColorApproximation.VerticalXCoefficient);
                    bw.Write(depthToColorApproximation.VerticalYCoefficient);
                }

                return ms.ToArray();
            }
        }

        private static IDepthToColorApproximation ToDepthToColorApproximation(byte[] data)
        {
            if (data == null ||
                data.Length == 0)
            {
                return null;
            }

            using (var ms = new MemoryStream(data))
            {
                using (var br = new BinaryReader(ms))
                {
                    // Data shorter than seven doubles makes ReadDouble throw EndOfStreamException;
                    // extra bytes are ignored.
                    return new DepthToColorApproximation
                    {
                        DepthCoefficient = br.ReadDouble(),
                        HorizontalOffset = br.ReadDouble(),
                        HorizontalXCoefficient = br.ReadDouble(),
                        HorizontalYCoefficient = br.ReadDouble(),
                        VerticalOffset = br.ReadDouble(),
                        VerticalXCoefficient = br.ReadDouble(),
                        VerticalYCoefficient = br.ReadDouble()
                    };
                }
            }
        }
    }
}
