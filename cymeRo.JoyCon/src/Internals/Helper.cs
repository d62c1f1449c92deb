/*
 * Extension methods that turn the IMU range enums into per-count scale factors. JoyConDevice
 * combines them with offset-corrected raw readings. An enum value outside the four named ranges
 * throws ArgumentOutOfRangeException.
 */
using System;

namespace cymeRo.JoyCon.Internals
{
    internal static class Helper
    {
        /// <summary>
        /// Returns g per raw count. The factor doubles as the range doubles. With the default G8,
        /// 24.4e-5 per count means a raw 4096 is about 0.999 g.
        /// </summary>
        public static double GetRawToG(this Protocol.AccRange range)
        {
            switch (range)
            {
                case Protocol.AccRange.G2:
                    return 6.1e-5;
                case Protocol.AccRange.G4:
                    return 12.2e-5;
                case Protocol.AccRange.G8:
                    return 24.4e-5;
                case Protocol.AccRange.G16:
                    return 48.8e-5;
                default:
                    throw new ArgumentOutOfRangeException(nameof(range), "Unknown range value");
            }
        }

        /// <summary>
        /// Returns radians per second per raw count. Dps250 is 0.00875 °/s converted to radians,
        /// and the factor doubles at each wider range. The default Dps2000 is eight times the
        /// Dps250 value.
        /// </summary>
        public static double GetRawToRadsPerSecond(this Protocol.GyroRange range)
        {
            switch (range)
            {
                case Protocol.GyroRange.Dps250:
                    return 0.00015271630954950385;
                case Protocol.GyroRange.Dps500:
                    return 0.0003054326190990077;
                case Protocol.GyroRange.Dps1000:
                    return 0.0006108652381980154;
                case Protocol.GyroRange.Dps2000:
                    return 0.0012217304763960308;

                default:
                    throw new ArgumentOutOfRangeException(nameof(range), "Unknown range value");
            }
        }
    }
}
