using cymeRo.Base;

namespace cymeRo.Recorder.ViewModel
{
    /// <summary>
    /// Edits one property of one device.
    /// </summary>
    internal class LocalPropertyViewModel : PropertyViewModelBase
    {
        private readonly ISourceBase source;

        public LocalPropertyViewModel(ISourceBase source, IProperty property) : base(property)
        {
            this.source = source;
        }

        public bool IsEasilyAccessible => (Property.Usage & PropertyUsage.EasilyAccessible) == PropertyUsage.EasilyAccessible;

        /// <summary>
        /// Puts the property's default value back; a disabled property is left as it is.
        /// </summary>
        public void ResetValue()
        {
            if (GetIsEnabled())
                Value = Property.DefaultValue;
        }

        protected override bool GetIsEnabled() => source.IsPropertyEnabled(Property);

        protected override object GetValue() => source.GetProperty(Property);

        protected override void SetValue(object value) => source.SetProperty(Property, value);
    }
}
