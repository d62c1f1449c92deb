/*
 * Declares the anti-flicker setting as an enumeration property that defaults to Off, with three
 * power-line frequency values whose display labels match them by position.
 */
using cymeRo.Base;
using cymeRo.Base.Helpers;
using OpenNI;

namespace cymeRo.Xtion
{
    internal static class XtionProperties
    {
        public static readonly IProperty AntiFlickerProperty = new EnumerationProperty(
            "Anti Flicker",
            PowerLineFrequency.Off,
            new object[] { PowerLineFrequency.Off, PowerLineFrequency.Frequency50Hertz, PowerLineFrequency.Frequency60Hertz },
            new[] { "Off", "50 Hz power line", "60 Hz power line" });
    }
}
