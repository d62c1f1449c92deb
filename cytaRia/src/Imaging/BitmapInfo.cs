/*
 * Describes a bitmap by width, height and format, deriving its byte size and row stride; equality
 * compares those three fields.
 */
namespace cytaRia.Imaging
{
    public struct BitmapInfo
    {
        public int Width;
        public int Height;
        public BitmapFormat Format;
        /// <summary>
        /// E.g. 640 × 480 at 3 bytes per pixel gives ImageSizeInBytes 921600 and Stride 1920.
        /// </summary>
        public int ImageSizeInBytes => Width*Height*Format.BytesPerPixel();
        public int Stride => Width*Format.BytesPerPixel();

        public static bool operator ==(BitmapInfo left, BitmapInfo right)
        {
            return (left.Width == right.Width) && (left.Height == right.Height) &&
                (left.Format == right.Format);
        }

        public static bool operator !=(BitmapInfo left, BitmapInfo right)
        {
            return !(left == right);
        }

        public override int GetHashCode()
        {
            // Equal infos give equal hashes; swapping width and height gives the same hash too.
            return (Width) ^ Height ^ (int) Format;
        }

        public override bool Equals(object obj)
        {
            // Any non-BitmapInfo object, including null, is unequal.
            if (ReferenceEquals(obj, null) ||
                (!(obj is BitmapInfo)))
            {
                return false;
            }

            var other = (BitmapInfo) obj;
            return other == this;
        }
    }
}
