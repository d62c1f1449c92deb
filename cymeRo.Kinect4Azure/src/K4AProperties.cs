/*
 * Exposes the color camera's controls as a list of generic properties, built from the capabilities
 * the device reports for eight color control commands. Each supported command gives an optional
 * auto-mode boolean and a value property, kept in a list whose descriptors hold the last value
 * read from the device or written by a caller. Reads and writes go to the device, with exposure
 * translated between a small integer index and a table of exposure values. A calibration darkening
 * setting can take over exposure and gain, and ApplyAllAfterCameraStarting replays the cached
 * values once the camera runs.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using K4AdotNet;
using cymeRo.Base;
using cymeRo.Base.Helpers;
using K4AdotNet.Sensor;
using cytaRia;

namespace cymeRo.Kinect4Azure
{
    internal class K4AProperties
    {
        /// <summary>
        /// Array order sets the order of the property list, and ExposureTimeAbsolute must come
        /// before Gain because AddProperties lets a Gain without its own auto mode borrow the
        /// exposure auto property.
        /// </summary>
        private static readonly ColorControlCommand[] colorControlCommands
            = { ColorControlCommand.ExposureTimeAbsolute, ColorControlCommand.Gain, ColorControlCommand.Brightness,
                                                        ColorControlCommand.Contrast, ColorControlCommand.Saturation, ColorControlCommand.Sharpness,
                                                        ColorControlCommand.WhiteBalance, ColorControlCommand.PowerLineFrequency };

        /// <summary>
        /// When false, every property reports disabled, darkening reads as None, and regular reads
        /// fall back to cached or default values.
        /// </summary>
        public bool HasColor { get; set; } = true;
        /// <summary>
        /// When true, GetProperty returns the cached LastValue without asking the device, which is
        /// null for a property never read or set.
        /// </summary>
        public bool ReturnCachedValues { get; set; }
        public WiredSyncMode WiredSyncMode { get; set; }

        /// <summary>
        /// Pairs one generic property with the device command it drives; several descriptors can
        /// share a command (auto boolean plus value).
        /// </summary>
        private class PropDescr
        {
            public PropDescr(IProperty prop, ColorControlCommand command)
            {
                Property = prop;
                ColorControlCommand = command;
            }
            public IProperty Property { get; }
            public ColorControlCommand ColorControlCommand { get; }
            /// <summary>
            /// Set by successful device reads and by successful SetProperty calls, but not by
            /// SetPropertyImpl, so darkening overrides leave the user's values here for
            /// RestoreControlledProps and for replay after the camera starts.
            /// </summary>
            public object LastValue { get; set; }
        }

        private readonly CalibrationDarkeningHandler calibrationDarkeningHandler;
        private readonly K4AdotNet.Sensor.Device device;
        private readonly TraceWriter trace;
        /// <summary>
        /// Holds only the regular properties; the darkening property is kept apart in the handler
        /// and appended last by AllProperties.
        /// </summary>
        private readonly List<PropDescr> properties = new List<PropDescr>();

        public K4AProperties(K4AdotNet.Sensor.Device device, TraceWriter trace)
        {
            this.device = device;
            this.trace = trace;

            foreach (var controlCommand in colorControlCommands)
            {
                AddProperties(controlCommand);
            }

            // Must run after all AddProperties calls, since Create looks up exposure and gain
            // descriptors in the finished list.
            this.calibrationDarkeningHandler = CalibrationDarkeningHandler.Create(properties);
        }

        /// <summary>
        /// Owns the darkening pseudo-property and the up to four descriptors it overrides while its
        /// value is not None.
        /// </summary>
        private class CalibrationDarkeningHandler
        {
            /// <summary>
            /// Static, so one property instance is shared by every K4AProperties; identity
            /// comparison against it is how the outer methods recognise it.
            /// </summary>
            private static readonly IProperty property = new EnumerationProperty(Properties.Resources.PropNameCalibrationDarkening,
                                                                                    Darkening.None,
                                                                                    new object[] {Darkening.None, Darkening.Normal, Darkening.High },
                                                                                    new string[] {Properties.Resources.PropValueDarkeningNone,
                                                                                                  Properties.Resources.PropValueDarkeningNormal,
                                                                                                  Properties.Resources.PropValueDarkeningHigh },
                                                                                    null,
                                                                                    PropertyUsage.Calibration);

            /// <summary>
            /// Each lookup may yield null if the device lacked that control or auto mode; the
            /// handler then simply skips that control.
            /// </summary>
            public static CalibrationDarkeningHandler Create(IReadOnlyList<PropDescr> regularProps)
            {
                PropDescr autoExposureProp = regularProps.FirstOrDefault(p => p.ColorControlCommand == ColorControlCommand.ExposureTimeAbsolute && p.Property is BooleanProperty);
                PropDescr exposureProp = regularProps.FirstOrDefault(p => p.ColorControlCommand == ColorControlCommand.ExposureTimeAbsolute && p.Property is RangeProperty);
                PropDescr autoGainProp = regularProps.FirstOrDefault(p => p.ColorControlCommand == ColorControlCommand.Gain && p.Property is BooleanProperty);
                PropDescr gainProp = regularProps.FirstOrDefault(p => p.ColorControlCommand == ColorControlCommand.Gain && p.Property is RangeProperty);

                return new CalibrationDarkeningHandler(property,
                                                        autoExposureProp, exposureProp, autoGainProp, gainProp);
            }

            private CalibrationDarkeningHandler(IProperty property,
                                                PropDescr autoExposureProp, PropDescr exposureProp, PropDescr autoGainProp, PropDescr gainProp)
            {
                Property = property;
                AutoExposureProp = autoExposureProp;
                ExposureProp = exposureProp;
                AutoGainProp = autoGainProp;
                GainProp = gainProp;
            }

            public IProperty Property { get; }
            public PropDescr AutoExposureProp { get; }
            public PropDescr ExposureProp { get; }
            public PropDescr AutoGainProp { get; }
            public PropDescr GainProp { get; }

            public Darkening LastValue { get; set; }

            /// <summary>
            /// Outside darkening (None) nothing is controlled, so the four descriptors behave like
            /// any other property.
            /// </summary>
            public bool Controls(PropDescr prop)
            {
                return LastValue != Darkening.None && (prop == AutoExposureProp || prop == ExposureProp || prop == AutoGainProp || prop == GainProp);
            }

            /// <summary>
            /// Writes back the user's cached values; a null entry in the handler's slots is
            /// skipped, but a null cached value is still passed to the setter.
            /// </summary>
            public void RestoreControlledProps(Func<PropDescr, object, bool> setter)
            {
                RestoreControlledProp(AutoExposureProp, setter);
                RestoreControlledProp(ExposureProp, setter);
                RestoreControlledProp(AutoGainProp, setter);
                RestoreControlledProp(GainProp, setter);
            }

            private static void RestoreControlledProp(PropDescr prop, Func<PropDescr, object, bool> setter)
            {
                if (prop != null)
                {
                    setter(prop, prop.LastValue);
                }
            }

            /// <summary>
            /// Both auto modes are switched to manual before the values are written, so the manual
            /// exposure and gain take effect; setter results are ignored.
            /// </summary>
            public void SetControlledProps(Func<PropDescr, object, bool> setter, bool falseForNormalTrueForHigh)
            {
                if (AutoExposureProp != null)
                {
                    setter(AutoExposureProp, false);
                }
                if (AutoGainProp != null)
                {
                    setter(AutoGainProp, false);
                }
                if (ExposureProp != null)
                {
                    var exposureRangeProp = (RangeProperty)ExposureProp.Property;
                    // Exposure min is the index lower bound of -11: High (true) gives -10, which
                    // encodes to 1250, and Normal (false) gives -8, which encodes to 8330, so High
                    // chooses the shorter table entry.
                    int exposure = falseForNormalTrueForHigh ? exposureRangeProp.MinValue + 1 : exposureRangeProp.MinValue + 3;
                    setter(ExposureProp, exposure);
                }
                if (GainProp != null)
                {
                    var rangeProp = (RangeProperty)GainProp.Property;
                    // Gain goes to one tenth of the way up its range with integer division, e.g. a
                    // range of 0 to 255 gives 0 + 255 / 10 = 25, whatever the darkening level.
                    setter(GainProp, rangeProp.MinValue + (rangeProp.MaxValue - rangeProp.MinValue) / 10);
                }
            }
        }

        /// <summary>
        /// Lazily yields the regular properties in creation order, then the darkening property.
        /// </summary>
        public IEnumerable<IProperty> AllProperties
        {
            get
            {
                foreach (var p in properties)
                {
                    yield return p.Property;
                }

                yield return calibrationDarkeningHandler.Property;
            }
        }

        /// <summary>
        /// A property is editable only when connected, color is available, darkening does not own
        /// it, and its auto mode, if any, reads as exactly false.
        /// </summary>
        public bool IsPropertyEnabled(IProperty property)
        {
            if (!device.IsConnected)
            {
                return false;
            }
            if (!HasColor)
            {
                return false;
            }
            if (property == calibrationDarkeningHandler.Property)
            {
                return true;
            }

            var propDescr = Find(property);
            if (propDescr == null)
            {
                trace.Warning("Unknown property {0}", property.Name);
                return false;
            }

            if (calibrationDarkeningHandler.Controls(propDescr))
            {
                return false;
            }

            // Reading the auto flag goes through GetProperty, so it may hit the device or the
            // cache; a null result (unknown state) counts as disabled.
            IBooleanProperty autoModeProp = property.AutoModeProperty;
            if (autoModeProp != null)
            {
                var prop = (bool?)GetProperty(autoModeProp);
                return prop == false;
            }

            return true;
        }

        /// <summary>
        /// Falls back to the property's default whenever the device is disconnected, the property
        /// is unknown, or the device read throws; a null property yields null.
        /// </summary>
        public object GetProperty(IProperty property)
        {
            if (property == calibrationDarkeningHandler.Property)
            {
                return device.IsConnected && HasColor ? calibrationDarkeningHandler.LastValue : Darkening.None;
            }

            var propDescr = Find(property);
            if (propDescr != null)
            {
                if (device.IsConnected)
                {
                    if (ReturnCachedValues)
                    {
                        return propDescr.LastValue;
                    }
                    // While darkening owns this control the device holds the override, so the
                    // user's cached value is reported instead.
                    if (calibrationDarkeningHandler.Controls(propDescr))
                    {
                        return propDescr.LastValue;
                    }
                    try
                    {
                        device.GetColorControl(propDescr.ColorControlCommand, out ColorControlMode mode, out int value);
                        DecodeExposureIfNeeded(propDescr.ColorControlCommand, ref value);

                        // Boolean properties report whether the mode is Auto; all others report
                        // the (exposure-decoded) value, which is also cached.
                        object val = property is BooleanProperty ? mode == ColorControlMode.Auto : value;
                        propDescr.LastValue = val;
                        return val;
                    }
                    catch (Exception ex)
                    {
                        trace.Warning(ex, "Cannot get value of " + propDescr.ColorControlCommand);
                    }
                }
            }
            return property?.DefaultValue;
        }

        /// <summary>
        /// Darkening changes return true for any Darkening value, even if individual device writes
        /// fail; regular writes return true only if enabled, connected and the device accepted the
        /// value.
        /// </summary>
        public bool SetProperty(IProperty property, object value)
        {
            if (property == calibrationDarkeningHandler.Property)
            {
                if (value is Darkening)
                {
                    Darkening val = (Darkening)value;
                    if (val != calibrationDarkeningHandler.LastValue)
                    {
                        switch (val)
                        {
                        // Restore runs while LastValue is still Normal or High, then darkening is
                        // cleared; SetPropertyImpl does not consult Controls, so the order only
                        // affects concurrent readers.
                        case Darkening.None:
                            calibrationDarkeningHandler.RestoreControlledProps(SetPropertyImpl);
                            calibrationDarkeningHandler.LastValue = val;
                            break;
                        case Darkening.Normal:
                            calibrationDarkeningHandler.LastValue = val;
                            calibrationDarkeningHandler.SetControlledProps(SetPropertyImpl, false);
                            break;
                        case Darkening.High:
                            calibrationDarkeningHandler.LastValue = val;
                            calibrationDarkeningHandler.SetControlledProps(SetPropertyImpl, true);
                            break;
                        }
                    }
                    return true;
                }
                trace.Warning(string.Format("Value {0} cannot be cast to {1}", value, "Darkening"));
                return false;
            }

            var propDescr = Find(property);
            // LastValue is updated only after the device accepted the write, so a rejected value
            // never enters the replay cache.
            if (propDescr != null && IsPropertyEnabled(property) && device.IsConnected && SetPropertyImpl(propDescr, value))
            {
                propDescr.LastValue = value;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Converts the value by property type, then reads the current mode and value so a boolean
        /// write keeps the value and a value write keeps the mode; unknown property types throw
        /// before any device access.
        /// </summary>
        private bool SetPropertyImpl(PropDescr propDescr, object value)
        {
            bool? autoValue = null;
            int? intValue = null;

            if (propDescr.Property is RangeProperty)
            {
                if (!RangeProperty.TryCastValue(value, out int v))
                {
                    trace.Warning("Value {0} can't be cast to int", value);
                    return false;
                }
                intValue = v;
            }
            else if (propDescr.Property is EnumerationProperty)
            {
                if (!(value is int))
                {
                    trace.Warning("Value {0} can't be cast to int", value);
                    return false;
                }
                intValue = (int)value;
            }
            else if (propDescr.Property is BooleanProperty)
            {
                if (!BooleanProperty.TryCastValue(value, out bool v))
                {
                    trace.Warning("Value {0} can't be cast to bool", value);
                    return false;
                }
                autoValue = v;
            }
            else
            {
                throw new NotSupportedException("Unknown property type " + propDescr.Property.GetType());
            }

            try
            {
                // For exposure with only a mode change, the old value is decoded and re-encoded,
                // snapping it to the nearest table entry, e.g. 10000 becomes 8330.
                device.GetColorControl(propDescr.ColorControlCommand, out ColorControlMode mode, out int oldValue);
                DecodeExposureIfNeeded(propDescr.ColorControlCommand, ref oldValue);

                ColorControlMode newMode = autoValue == null ? mode : autoValue.Value ? ColorControlMode.Auto : ColorControlMode.Manual;
                int newValue = intValue ?? oldValue;
                EncodeExposureIfNeeded(propDescr.ColorControlCommand, ref newValue);

                if (device.TrySetColorControl(propDescr.ColorControlCommand, newMode, newValue))
                {
                    // Switching to manual re-sends the cached values of every property tied to
                    // this auto flag, including a Gain that borrowed the exposure flag, since
                    // those values only matter in manual mode.
                    if (propDescr.Property is BooleanProperty && newMode == ColorControlMode.Manual)
                    {
                        var nestedProps = properties.Where(p => p.Property.AutoModeProperty == propDescr.Property);
                        foreach (var nestedProp in nestedProps)
                        {
                            if (nestedProp.LastValue != null)
                            {
                                SetPropertyImpl(nestedProp, nestedProp.LastValue);
                            }
                        }
                    }

                    return true;
                }
            }
            catch (Exception ex)
            {
                trace.Warning(ex, "Cannot set value of " + propDescr.ColorControlCommand);
            }
            return false;
        }

        /// <summary>
        /// Replays cached values in list order, so each auto flag is set before its value property;
        /// darkening-owned controls are skipped and then overridden again by the darkening
        /// settings.
        /// </summary>
        public void ApplyAllAfterCameraStarting()
        {
            foreach (var property in properties)
            {
                if (property.LastValue != null && !calibrationDarkeningHandler.Controls(property))
                {
                    SetPropertyImpl(property, property.LastValue);
                }
            }

            if (calibrationDarkeningHandler.LastValue != Darkening.None)
            {
                calibrationDarkeningHandler.SetControlledProps(SetPropertyImpl, calibrationDarkeningHandler.LastValue == Darkening.High);
            }
        }

        private PropDescr Find(IProperty property)
        {
            return properties.FirstOrDefault(pp => pp.Property == property);
        }

        /// <summary>
        /// If the capability query throws, the command contributes no properties at all, so later
        /// lookups for it return null.
        /// </summary>
        private void AddProperties(ColorControlCommand colorControl)
        {
            bool supportsAuto;
            int minValue, maxValue, steppingDelta, defaultValue;
            ColorControlMode defaultMode;
            try
            {
                device.GetColorControlCapabilities(colorControl, out supportsAuto, out minValue, out maxValue, out steppingDelta, out defaultValue, out defaultMode);
            }
            catch (Exception ex)
            {
                trace.Warning(ex, "Cannot get color control capabilities for " + colorControl);
                return;
            }

            string propName = NameOf(colorControl);

            BooleanProperty autoModeProp = null;
            if (supportsAuto)
            {
                // The auto flag is added before the value property, which keeps list order correct
                // for replay.
                autoModeProp = new BooleanProperty(Properties.Resources.AutoPropertyPrefix + propName, defaultMode == ColorControlMode.Auto);
                AddProperty(autoModeProp, colorControl);
            }
            else if (colorControl == ColorControlCommand.Gain)
            {
                // Null if exposure has no auto mode or was skipped, in which case the gain value
                // has no auto flag.
                autoModeProp = (BooleanProperty)properties.FirstOrDefault(p => p.ColorControlCommand == ColorControlCommand.ExposureTimeAbsolute && p.Property is BooleanProperty)?.Property;
            }

            // A 0 to 1 range becomes a two-choice enumeration rather than a slider.
            if (minValue == 0 && maxValue == 1)
            {
                // Convert to enumeration property

                var enumProp = new EnumerationProperty(propName, defaultValue, new object[] { 0, 1 }, new string[] { Properties.Resources.PropValueFalse, Properties.Resources.PropValueTrue }, autoModeProp);
                AddProperty(enumProp, colorControl);
                return;
            }

            if (colorControl == ColorControlCommand.PowerLineFrequency)
            {
                // Convert to enumeration property

                var enumProp = new EnumerationProperty(propName, defaultValue, new object[] { 1, 2 }, new string[] { Properties.Resources.PropValue50Hz, Properties.Resources.PropValue60Hz }, autoModeProp);
                AddProperty(enumProp, colorControl);
                return;
            }

            // Device bounds are replaced by index bounds -11 to -3 (nine table entries), stepping
            // 1, and the default is decoded into that index space.
            if (colorControl == ColorControlCommand.ExposureTimeAbsolute)
            {
                minValue = EXPOSURE_LOWER_BOUND;
                maxValue = EXPOSURE_LOWER_BOUND + exposureValues.Length - 1;
                steppingDelta = 1;

                DecodeExposureIfNeeded(colorControl, ref defaultValue);
            }

            var prop = new RangeProperty(propName, defaultValue, minValue, maxValue, steppingDelta, autoModeProp);
            AddProperty(prop, colorControl);
        }

        private void AddProperty(IProperty property, ColorControlCommand colorControl)
        {
            properties.Add(new PropDescr(property, colorControl));
        }

        /// <summary>
        /// Splits the enum name at uppercase letters, e.g. PowerLineFrequency gives "Power Line
        /// Frequency"; for ExposureTimeAbsolute it stops at the second word, giving "Exposure".
        /// </summary>
        private static string NameOf(ColorControlCommand prop)
        {
            string name = prop.ToString();
            var sb = new StringBuilder();
            foreach (var c in name)
            {
                if (char.IsUpper(c) && sb.Length > 0)
                {
                    if (prop == ColorControlCommand.ExposureTimeAbsolute)
                        break;
                    sb.Append(' ');
                }
                sb.Append(c);
            }
            return sb.ToString();
        }

        private const int EXPOSURE_LOWER_BOUND = -11;
        /// <summary>
        /// Index i in this table corresponds to the exposed value EXPOSURE_LOWER_BOUND + i, so the
        /// table length fixes the exposed range.
        /// </summary>
        private static readonly int[] exposureValues = { 500, 1250, 2500, 8330, 16670, 30000, 40000, 50000, 60000 };

        /// <summary>
        /// Maps a device value to the index of the nearest table entry, e.g. 10000 is 1670 from
        /// 8330 and 6670 from 16670, giving index 3 and value -8.
        /// </summary>
        private void DecodeExposureIfNeeded(ColorControlCommand colorControl, ref int value)
        {
            if (colorControl == ColorControlCommand.ExposureTimeAbsolute)
            {
                int bestIdx = -1;
                int bestDist = int.MaxValue;
                for (int i = 0; i < exposureValues.Length; ++i)
                {
                    var curDist = Math.Abs(exposureValues[i] - value);
                    // Strict comparison keeps the earlier, smaller entry when a value lies exactly
                    // between two entries.
                    if (curDist < bestDist)
                    {
                        bestIdx = i;
                        bestDist = curDist;
                    }
                }
                value = EXPOSURE_LOWER_BOUND + bestIdx;
            }
        }

        private void EncodeExposureIfNeeded(ColorControlCommand colorControl, ref int value)
        {
            if (colorControl == ColorControlCommand.ExposureTimeAbsolute)
            {
                // Out-of-range indices are clamped to the table ends, e.g. -20 encodes to 500 and
                // 5 encodes to 60000.
                int idx = Math.Min(exposureValues.Length - 1, Math.Max(0, value - EXPOSURE_LOWER_BOUND));
                value = exposureValues[idx];
            }
        }
    }
}
