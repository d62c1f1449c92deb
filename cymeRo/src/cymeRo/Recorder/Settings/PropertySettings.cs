/*
 * Stores one named property value and, when read for an enumeration property, maps it back onto
 * that property's allowed values.
 */
using System;
using System.Collections.Generic;
using cymeRo.Base;

namespace cymeRo.Recorder.Settings
{
    public class PropertySettings:SettingsBase
    {
        private string name;
        private object value;

        public string Name
        {
            get { return name; }
            // Strings compare by value, so assigning the same name leaves IsModified untouched.
            set { if (value == name)return; name = value; OnModified(); }
        }

        public object Value
        {
            get { return this.value; }
            set
            {
                // Two nulls, or a new value whose Equals matches the current one, count as no
                // change and raise nothing.
                if (value == null)
                {
                    if (this.value == null)
                        return;
                }
                else if (value.Equals(this.value))
                    return;
                this.value = value;
                OnModified();
            }
        }

        public object GetPropertyValue(IProperty property)
        {
            if (property is IEnumerationProperty enumProp)
                return GetPropertyValue(enumProp);
            return Value;
        }

        /// <summary>
        /// Returns Value itself when an allowed value equals it directly. Each enum member is also
        /// converted to Value's type and compared: a stored string equal to a member's name
        /// converts equal, so that enum member is returned. With no match, Value is returned
        /// unchanged.
        /// </summary>
        private object GetPropertyValue(IEnumerationProperty enumProp)
        {
            if (Value == null)
                return null;
            var valueType = Value.GetType();
            foreach (object possibleValue in enumProp.AllValues)
            {
                if (Equals(possibleValue, Value))
                    return Value;
                if (possibleValue.GetType().IsEnum)
                {
                    try
                    {
                        var convertedValue = Convert.ChangeType(possibleValue, valueType);
                        if (Equals(convertedValue, Value))
                            return possibleValue;
                    }
                    catch (InvalidCastException)
                    {
                        // Conversion failed
                    }
                }
            }
            return Value;
        }
    }
}
