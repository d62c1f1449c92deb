/*
 * Implements IRangeProperty in an abstract internal class where the MinValue, MaxValue and Step
 * bounds, like the shared property members, all throw NotImplementedException when read or called.
 */
using System;

namespace cymeRo.Base.Contracts
{
    internal abstract class RangePropertyContract : IRangeProperty
    {
        public int MinValue => throw new NotImplementedException();
        public int MaxValue => throw new NotImplementedException();
        public int Step => throw new NotImplementedException();

        public string Name => throw new NotImplementedException();
        public object DefaultValue => throw new NotImplementedException();
        public IBooleanProperty AutoModeProperty => throw new NotImplementedException();
        public PropertyUsage Usage => throw new NotImplementedException();

        /// <summary>
        /// IsValueCorrect throws instead of answering false, so no value, in range or out of it, is
        /// ever judged here.
        /// </summary>
        public bool IsValueCorrect(object value) => throw new NotImplementedException();
        public string FormatValue(object value) => throw new NotImplementedException();
    }
}
