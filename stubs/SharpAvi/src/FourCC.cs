// Stand-in for SharpAvi (not served by any registry): the four-character code and the codec codes cymeRo names.
namespace SharpAvi
{
    using System;

    /// <summary>A four-character code, packed little-endian into a 32-bit value.</summary>
    public struct FourCC : IEquatable<FourCC>
    {
        private readonly uint value;

        public FourCC(uint value)
        {
            this.value = value;
        }

        public FourCC(string value)
        {
            var padded = (value ?? string.Empty).PadRight(4);
            this.value = padded[0] | (uint)padded[1] << 8 | (uint)padded[2] << 16 | (uint)padded[3] << 24;
        }

        public static implicit operator FourCC(uint value) => new FourCC(value);

        public static implicit operator FourCC(string value) => new FourCC(value);

        public static explicit operator uint(FourCC value) => value.value;

        public static bool operator ==(FourCC a, FourCC b) => a.value == b.value;

        public static bool operator !=(FourCC a, FourCC b) => a.value != b.value;

        public bool Equals(FourCC other) => value == other.value;

        public override bool Equals(object obj) => obj is FourCC other && Equals(other);

        public override int GetHashCode() => (int)value;

        public override string ToString()
        {
            var chars = new[] { (char)(value & 0xFF), (char)(value >> 8 & 0xFF), (char)(value >> 16 & 0xFF), (char)(value >> 24) };
            return new string(chars).TrimEnd('\0', ' ');
        }
    }

    /// <summary>Codes of the video codecs.</summary>
    public static class CodecIds
    {
        public static readonly FourCC Uncompressed = new FourCC(0);
        public static readonly FourCC MotionJpeg = "MJPG";
        public static readonly FourCC Xvid = "XVID";
    }

    public enum BitsPerPixel
    {
        Bpp24 = 24,
        Bpp32 = 32
    }
}
