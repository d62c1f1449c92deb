/*
 * Defines the Kinect color camera controls as shared static properties, plus a Descriptors table
 * that links each control to ColorCameraSettings. Each range property holds an integer UI value.
 * The matching descriptor setter unboxes that value, scales it where needed and writes the SDK
 * setting. The getter reads the setting back, rescales it and truncates it to int. Because the
 * properties are static fields, every user of this class shares the same instances.
 */
using System.Collections.ObjectModel;
using cymeRo.Base;
using cymeRo.Base.Helpers;
using cymeRo.KinectSdk.Properties;
using Microsoft.Kinect;

namespace cymeRo.KinectSdk
{
    internal static class KinectProperties
    {
        /// <summary>
        /// Hardware property: it is not mapped to ColorCameraSettings, so its descriptor below does
        /// nothing.
        /// </summary>
        public static RangeProperty ElevationAngle = new RangeProperty(Resources.PropertiesElevationAngle, 0, -27, 27, 1, null, PropertyUsage.Local);

        /// <summary>
        /// AutoGain drives the sensor's AutoExposure flag, and it is the dependency passed to Gain
        /// and Exposure.
        /// </summary>
        public static readonly BooleanProperty AutoGain = new BooleanProperty(Resources.PropertyAutoGain, true, null, PropertyUsage.Local);
        /// <summary>
        /// Its descriptor writes the bool straight to ColorCameraSettings.AutoWhiteBalance.
        /// </summary>
        public static readonly BooleanProperty AutoWhiteBalance = new BooleanProperty(Resources.PropertyAutoWhiteBalance, true, null, PropertyUsage.Local);

        /// <summary>
        /// UI values are integers, and the descriptors scale them, e.g. Brightness 2150 becomes
        /// 0.215 and Gain 60 becomes 6.0.
        /// </summary>
        public static readonly RangeProperty Brightness     = new RangeProperty(Resources.PropertyBrightness,       2150,   0,     10000,  10,     null, PropertyUsage.Local);
        /// <summary>
        /// Contrast is divided by 100, so the default 100 gives 1.0 and the span 50 to 200 gives
        /// 0.5 to 2.0.
        /// </summary>
        public static readonly RangeProperty Contrast       = new RangeProperty(Resources.PropertyContrast,         100,   50,     200,    5,      null, PropertyUsage.Local);
        /// <summary>
        /// Gain is divided by 10, so the span 10 to 160 becomes 1.0 to 16.0 on the sensor.
        /// </summary>
        public static readonly RangeProperty Gain           = new RangeProperty(Resources.PropertyGain,             60,    10,     160,    1,      AutoGain, PropertyUsage.Local);
        /// <summary>
        /// Exposure is not scaled: the integer goes to ExposureTime as is, and the getter truncates
        /// the read value to int, so 330 stays 330.
        /// </summary>
        public static readonly RangeProperty Exposure       = new RangeProperty(Resources.PropertyExposure,         330,    5,     4000,   5,      AutoGain, PropertyUsage.Local);
        /// <summary>
        /// Gamma is divided by 100, so the default 190 gives 1.9.
        /// </summary>
        public static readonly RangeProperty Gamma          = new RangeProperty(Resources.PropertyGamma,            190,    100,   280,    5,      null, PropertyUsage.Local);
        /// <summary>
        /// WhiteBalance and Hue take AutoWhiteBalance as their dependency.
        /// </summary>
        public static readonly RangeProperty WhiteBalance   = new RangeProperty(Resources.PropertyWhiteBalance,     4000,   2700,  6500,   50,      AutoWhiteBalance, PropertyUsage.Local);
        /// <summary>
        /// Sharpness is divided by 100, so the default 50 gives 0.5.
        /// </summary>
        public static readonly RangeProperty Sharpness      = new RangeProperty(Resources.PropertySharpness,        50,     0,     100,    1,      null, PropertyUsage.Local);
        /// <summary>
        /// Hue is written unscaled, and the getter's int cast truncates toward zero, so a sensor
        /// value of -3.7 would read back as -3.
        /// </summary>
        public static readonly RangeProperty Hue            = new RangeProperty(Resources.PropertyHue,              0,      -22,   22,     1,      AutoWhiteBalance, PropertyUsage.Local);
        /// <summary>
        /// Saturation is divided by 100, so the default 100 gives 1.0 and 200 gives 2.0.
        /// </summary>
        public static readonly RangeProperty Saturation     = new RangeProperty(Resources.PropertySaturation,       100,    0,     200,    5,      null, PropertyUsage.Local);

        /// <summary>
        /// The value list and label list are parallel, so their order and length must match.
        /// </summary>
        public static readonly EnumerationProperty BacklightCompensation = new EnumerationProperty(Resources.PropertyBacklightCompensationMode,
            BacklightCompensationMode.AverageBrightness,
            new object[] { BacklightCompensationMode.AverageBrightness, BacklightCompensationMode.CenterOnly, BacklightCompensationMode.CenterPriority, BacklightCompensationMode.LowlightsPriority },
            new[] { Resources.AverageBrightness, Resources.CenterOnly, Resources.CenterPriority, Resources.LowlightsPriority }, null, PropertyUsage.Local);

        /// <summary>
        /// The same parallel-list rule holds here. Disabled, FiftyHertz and SixtyHertz pair with
        /// the three labels in that order, and the descriptor casts the chosen value back to
        /// PowerLineFrequency.
        /// </summary>
        public static readonly EnumerationProperty AntiFlicker = new EnumerationProperty(Resources.PropertyAntiFlicker,
            PowerLineFrequency.Disabled,
            new object[] { PowerLineFrequency.Disabled, PowerLineFrequency.FiftyHertz, PowerLineFrequency.SixtyHertz  },
            new[] { Resources.DisableAntiFlicker, Resources.AntiFlicker50Hz, Resources.AntiFlicker60Hz }, null, PropertyUsage.Local);

        /// <summary>
        /// Pairs a UI property with functions that copy its value to and from ColorCameraSettings.
        /// </summary>
        public class Descriptor
        {
            /// <summary>
            /// This is the UI property whose value the setter consumes and the getter produces.
            /// </summary>
            public readonly IProperty Property;
            /// <summary>
            /// Receives the boxed UI value and writes it, scaled where needed, into the settings
            /// object.
            /// </summary>
            public readonly System.Action<ColorCameraSettings, object> Setter;
            /// <summary>
            /// Returns the current setting as a boxed value on the UI property's integer scale, or
            /// null for ElevationAngle.
            /// </summary>
            public readonly System.Func<ColorCameraSettings, object> Getter;

            /// <summary>
            /// Stores the three parts without any checks, so null arguments are kept as given.
            /// </summary>
            public Descriptor(IProperty property, System.Action<ColorCameraSettings, object> setter, System.Func<ColorCameraSettings, object> getter)
            {
                Property = property;
                Setter = setter;
                Getter = getter;
            }
        }

        /// <summary>
        /// Each setter casts to the property's value type (int, bool or enum), so a value of
        /// another type throws InvalidCastException.
        /// </summary>
        public static readonly ReadOnlyCollection<Descriptor> Descriptors = new ReadOnlyCollection<Descriptor>(new []
        {
            new Descriptor(ElevationAngle, (ccs, v) => {}, (ccs) => null),

            new Descriptor(AutoGain, (ccs, v) => ccs.AutoExposure = (bool)v, css => css.AutoExposure),
            new Descriptor(Gain, (ccs, v) => ccs.Gain = (int)v / 10.0, ccs => (int)((ccs.Gain) * 10)),
            new Descriptor(Exposure, (ccs, v) => ccs.ExposureTime = (int)v, ccs => (int)(ccs.ExposureTime)),
            new Descriptor(Brightness, (ccs, v) => ccs.Brightness = (int)v / 10000.0, ccs => (int)((ccs.Brightness) * 10000)),
            new Descriptor(Contrast, (ccs, v) => ccs.Contrast = (int)v / 100.0, ccs => (int)((ccs.Contrast) * 100)),

            new Descriptor(AutoWhiteBalance, (ccs, v) => ccs.AutoWhiteBalance = (bool)v, ccs => ccs.AutoWhiteBalance),
            new Descriptor(WhiteBalance, (ccs, v) => ccs.WhiteBalance = (int)v, ccs => ccs.WhiteBalance),
            new Descriptor(Hue, (ccs, v) => ccs.Hue = (int)v, ccs => (int)(ccs.Hue)),
            new Descriptor(Saturation, (ccs, v) => ccs.Saturation = (int)v / 100.0, ccs => (int)((ccs.Saturation) * 100)),
            new Descriptor(Gamma, (ccs, v) => ccs.Gamma = (int)v / 100.0, ccs => (int)((ccs.Gamma) * 100)),
            new Descriptor(Sharpness, (ccs, v) => ccs.Sharpness = (int)v / 100.0, ccs => (int)((ccs.Sharpness) * 100)),

            new Descriptor(BacklightCompensation, (ccs, v) => ccs.BacklightCompensationMode = (BacklightCompensationMode)v, ccs => ccs.BacklightCompensationMode),
            new Descriptor(AntiFlicker, (ccs, v) => ccs.PowerLineFrequency = (PowerLineFrequency)v, ccs => ccs.PowerLineFrequency),
        });
    }
}
