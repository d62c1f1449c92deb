namespace cymeRo.Base.VideoSource
{
    using System.Collections.Generic;

    /// <summary>
    /// Property taking fixed values.
    /// </summary>
    public interface IEnumerationProperty : IProperty
    {
        /// <summary>
        /// Gets all supported values.
        /// </summary>
        IEnumerable<object> AllValues { get; }
    }
}
