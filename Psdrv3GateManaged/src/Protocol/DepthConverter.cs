namespace Psdrv3GateManaged.Protocol
{
    /// <summary>
    /// Turns the camera's packed 11-bit raw depth (disparity shifts) into 16-bit millimetres, through a
    /// table made from the camera's zero plane and constant shift.
    /// </summary>
    public sealed class DepthConverter
    {
        private const int NoRawValue = 2047;
        private const int MaxMillimetres = 10000;

        private readonly ushort[] rawToMillimetres = new ushort[NoRawValue + 1];

        public DepthConverter(ushort constShift, ZeroPlaneInfo zeroPlaneInfo)
        {
            for (int raw = 0; raw < NoRawValue; raw++)
            {
                // Distance (cm) from the shift against the reference plane, by triangulation.
                double fixedRefX = (raw - 4.0 * constShift) / 4.0 - 0.375;
                double metric = fixedRefX * zeroPlaneInfo.ReferencePixelSize;
                double millimetres = 10 * (metric * zeroPlaneInfo.ReferenceDistance / (zeroPlaneInfo.DcmosEmitterDist - metric) + zeroPlaneInfo.ReferenceDistance);
                this.rawToMillimetres[raw] = millimetres > 0 && millimetres < MaxMillimetres ? (ushort)millimetres : (ushort)0;
            }
        }

        /// <param name="packed">Pixels of 11 bits each, most significant bit first.</param>
        /// <param name="millimetres">Two bytes per pixel, little-endian; 0 where there is no depth.</param>
        public void Convert11BitRawDepthMapTo16BitMm(byte[] packed, byte[] millimetres)
        {
            int bits = 0;
            uint buffer = 0;
            int output = 0;
            for (int i = 0; i < packed.Length && output < millimetres.Length; i++)
            {
                buffer = (buffer << 8) | packed[i];
                bits += 8;
                if (bits >= 11)
                {
                    bits -= 11;
                    ushort value = this.rawToMillimetres[(buffer >> bits) & 0x7FF];
                    millimetres[output++] = (byte)value;
                    millimetres[output++] = (byte)(value >> 8);
                }
            }
        }
    }
}
