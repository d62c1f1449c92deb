using System.Collections.Generic;
using System.Linq;
using cymeRo.Base;
using zensaNix;

namespace cymeRo.Recorder.ViewModel
{
    /// <summary>
    /// Edits one device property; subclasses say where its value and enabled state come from.
    /// Setting the value can enable or disable other properties (an auto mode), so IsEnabled is
    /// raised with it.
    /// </summary>
    internal abstract class PropertyViewModelBase : ViewModelBase
    {
        private readonly IProperty property;

        protected PropertyViewModelBase(IProperty property)
        {
            this.property = property;
        }

        public IProperty Property => property;

        public string Label => property.Name;

        public bool IsBoolean => property is IBooleanProperty;

        public bool IsEnumeration => property is IEnumerationProperty;

        public bool IsRange => property is IRangeProperty;

        public int RangeMinimum => ((IRangeProperty)property).MinValue;

        public int RangeMaximum => ((IRangeProperty)property).MaxValue;

        /// <summary>
        /// Each value with its text as the property formats it.
        /// </summary>
        public IEnumerable<KeyValuePair<object, string>> EnumerationItems =>
            ((IEnumerationProperty)property).AllValues.Select(v => new KeyValuePair<object, string>(v, property.FormatValue(v)));

        public bool IsEnabled => GetIsEnabled();

        public object Value
        {
            get { return GetValue(); }
            set
            {
                SetValue(value);
                Invalidate();
            }
        }

        public string FormattedValue => property.FormatValue(GetValue());

        public void Invalidate()
        {
            OnPropertiesChanged(nameof(Value), nameof(FormattedValue), nameof(IsEnabled));
        }

        protected abstract bool GetIsEnabled();

        protected abstract object GetValue();

        protected abstract void SetValue(object value);
    }
}
