/*
 * Exposes one RealSense option as a property handler that converts values between the option's
 * float and the property's bool, int or raw form. Writes push a float and report whether the same
 * value reads back. The option counts as enabled unless it is read-only, its auto-mode handler
 * reads true, or its parent handler reads false.
 */
using System;
using cymeRo.Base;
using Intel.RealSense;
using Option = Intel.RealSense.Option;

namespace cymeRo.RealSense2
{
    internal class RSOptionPropertyHandler : IPropertyHandler
    {
        private readonly RSOption option;
        private readonly Type propertyType;

        private readonly IPropertyHandler autoModePropertyHandler;
        private readonly IPropertyHandler parentPropertyHandler;

        public RSOptionPropertyHandler(RSOption option, Type propertyType,
            IPropertyHandler autoModePropertyHandler = null, IPropertyHandler parentPropertyHandler = null)
        {
            this.option = option;
            this.propertyType = propertyType;
            this.autoModePropertyHandler = autoModePropertyHandler;
            this.parentPropertyHandler = parentPropertyHandler;
        }

        public bool IsEnabled()
        {
            // A missing handler, or any value other than boolean true, leaves the option enabled.
            bool isAutoModeSet = Equals(autoModePropertyHandler?.GetValue(), true);
            // Only an explicit false from the parent disables the option; a null parent or a
            // non-boolean value does not.
            bool parentIsFalse = Equals(parentPropertyHandler?.GetValue(), false);
            return !option.ReadOnly && !isAutoModeSet && !parentIsFalse;
        }

        public object GetValue()
        {
            if (typeof (IBooleanProperty).IsAssignableFrom(propertyType))
            {
                return Convert.ToBoolean(option.Value);
            }
            if (typeof (IEnumerationProperty).IsAssignableFrom(propertyType))
            {
                return Convert.ToInt32(option.Value);
            }

            // Any other property type, such as a range property, gets the option's float
            // unchanged.
            return option.Value;
        }

        public bool SetValue(object value)
        {
            float fv = Convert.ToSingle(value);
            option.Value = fv;
            // Exact float comparison: if the value read back differs, for example 33.3 written and
            // 33 read, this returns false although the write was made.
            return option.Value == fv;
        }
    }
}
