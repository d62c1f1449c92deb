namespace cymeRo.Base.VideoSource
{
    using System.Diagnostics.Contracts;

    /// <summary>
    /// Common interface for device/sensor properties.
    /// </summary>
    public interface IProperty
    {
        /// <summary>
        /// Gets property name (as shown on UI).
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Gets default property value.
        /// </summary>
        object DefaultValue { get; }

        /// <summary>
        /// Gets property scope.
        /// </summary>
        PropertyScope Scope { get; }

        /// <summary>
        /// Gets automatic mode property.
        /// </summary>
        [Pure]
        IBooleanProperty AutoModeProperty { get; }

        /// <summary>
        /// Determines if specified value could be correctly set to this property.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>True if specified value could be set to this property.</returns>
        [Pure]
        bool IsValueCorrect(object value);

        /// <summary>
        /// Formats the value.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>Formatted value.</returns>
        [Pure]
        string FormatValue(object value);
    }
}
