/*
 * Declares the PS Eye camera settings as shared property descriptors, each with a display name
 * taken from the resources, plus two enums that supply the choices for the list-style settings.
 * Two booleans switch automatic gain and white balance, and the range settings carry a starting
 * number and bounds. Gain, Exposure and Hue also receive one of those booleans as an extra
 * argument, which ties them to the matching automatic switch. Everything is built once by static
 * field initializers, which run from top to bottom.
 */
using cymeRo.Base;
using cymeRo.Base.Helpers;
using cymeRo.PsEye.Properties;

namespace cymeRo.PsEye
{
  /// <summary>
  /// The explicit numbers fix the integer behind each name, so renumbering changes what any code
  /// reading the value as an integer sees.
  /// </summary>
  enum DarkeningMode
  {
    None = 0,
    Normal = 1,
    High = 2,
  }

  enum AntiFlickerMode
  {
    DisableAntiFlicker = 0,
    AntiFlicker50Hz = 1,
    AntiFlicker60Hz = 2
  }

  static class PsEyeProperties
  {
		/// <summary>
		/// Values and labels are parallel arrays: the label at each position names the value at the
		/// same position, so a new mode needs an entry in both at the same index. The null argument
		/// and the Calibration | Advanced usage flags are given only here, and AntiFlicker omits
		/// both.
		/// </summary>
		public readonly static EnumerationProperty CalibrationDarkening = new EnumerationProperty
                        (
                          Resources.PropertyCalibrationDarkening, 
                          DarkeningMode.None, 
                          new object[] 
                          { 
                            DarkeningMode.None, 
                            DarkeningMode.Normal, 
                            DarkeningMode.High
                          }, 
                          new[] 
                          { 
                            Resources.DarkeningNone, 
                            Resources.DarkeningNormal,
                            Resources.DarkeningHigh 
                          },
                          null,
                          PropertyUsage.Calibration | PropertyUsage.Advanced
                        );
		public readonly static BooleanProperty AutoGain = new BooleanProperty
                        (
                          Resources.PropertyAutoGain,
                          true
                        );
    public readonly static BooleanProperty AutoWhiteBalance = new BooleanProperty
                        (
                          Resources.PropertyAutoWhiteBalance,
                          true
                        );
    /// <summary>
    /// The first number, 20, lies inside the pair 0 and 255 that follows, as it does in every range
    /// entry here.
    /// </summary>
    public readonly static RangeProperty Brightness = new RangeProperty
                        (
                          Resources.PropertyBrightness,
                          20,
                          0, 255, 
                          1
                        );
    public readonly static RangeProperty Contrast = new RangeProperty
                        (
                          Resources.PropertyContrast,
                          37,
                          0, 255, 
                          1
                        );
    /// <summary>
    /// Gain alone tops out at 63 rather than 255. AutoGain refers to the field declared above it;
    /// because initializers run in order, moving Gain above AutoGain would pass null.
    /// </summary>
    public readonly static RangeProperty Gain = new RangeProperty
                        (
                          Resources.PropertyGain,
                          20,
                          0, 63, 
                          1,
                          AutoGain
                        );
    public readonly static RangeProperty Exposure = new RangeProperty
                        (
                          Resources.PropertyExposure,
                          120,
                          0, 255, 
                          1,
                          AutoGain
                        );
    /// <summary>
    /// Hue is tied to AutoWhiteBalance, while RedBalance and BlueBalance get no such argument even
    /// though they are also colour settings.
    /// </summary>
    public readonly static RangeProperty Hue = new RangeProperty
                        (
                          Resources.PropertyHue,
                          143,
                          0, 255, 
                          1,
                          AutoWhiteBalance
                        );
    public readonly static RangeProperty RedBalance = new RangeProperty
                        (
                          Resources.PropertyRedBalance,
                          128,
                          0, 255, 
                          1
                        );
    public readonly static RangeProperty BlueBalance = new RangeProperty
                        (
                          Resources.PropertyBlueBalance,
                          128,
                          0, 255, 
                          1
                        );
    public readonly static RangeProperty Sharpness = new RangeProperty
                        (
                          Resources.PropertySharpness,
                          0,
                          0, 255, 
                          1
                        );
    /// <summary>
    /// This uses the same parallel value and label layout as CalibrationDarkening, and
    /// DisableAntiFlicker is both the default and the first choice.
    /// </summary>
    public readonly static EnumerationProperty AntiFlicker = new EnumerationProperty
                        (
                          Resources.PropertyAntiFlicker, 
                          AntiFlickerMode.DisableAntiFlicker, 
                          new object[] 
                          { 
                            AntiFlickerMode.DisableAntiFlicker, 
                            AntiFlickerMode.AntiFlicker50Hz, 
                            AntiFlickerMode.AntiFlicker60Hz
                          }, 
                          new[] 
                          { 
                            Resources.DisableAntiFlicker, 
                            Resources.AntiFlicker50Hz,
                            Resources.AntiFlicker60Hz 
                          }
                        );
  }
}
