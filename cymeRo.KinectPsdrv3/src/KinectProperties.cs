/*
 * Declares the tilt range property with the numeric arguments 0, -27, 27 and 1 and no linked
 * boolean property.
 */
using cymeRo.Base;
using cymeRo.Base.Helpers;
using cymeRo.KinectPsdrv3.Properties;

namespace cymeRo.KinectPsdrv3
{
    #region KinectProperties class

    internal static class KinectProperties
    {
        public static RangeProperty ElevationAngle =
            new RangeProperty(
                Resources.PropertiesElevationAngle,
                0, -27, 27, 1,
                (IBooleanProperty)null,
                PropertyUsage.Tilt);
    }

    #endregion
}
