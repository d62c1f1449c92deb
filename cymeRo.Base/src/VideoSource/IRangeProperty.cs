namespace cymeRo.Base.VideoSource
{
    using System.Diagnostics.Contracts;

    /// <summary>
    /// Property taking integer values in one or more ranges.
    /// </summary>
    [ContractClass(typeof(Contracts.RangePropertyContract))]
    public interface IRangeProperty : IProperty
    {
        /// <summary>
        /// Gets minimum value.
        /// </summary>
        int MinValue { get; }

        /// <summary>
        /// Gets maximum value.
        /// </summary>
        int MaxValue { get; }

        /// <summary>
        /// Gets range step.
        /// </summary>
        int Step { get; }
    }
}
