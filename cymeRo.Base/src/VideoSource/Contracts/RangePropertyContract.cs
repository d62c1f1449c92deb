/*
 * Holds the Code Contracts contract class for IRangeProperty, which names it through its
 * ContractClass attribute, while ContractClassFor here names the interface back; the two
 * attributes must agree for the contracts tools to pair them. The class is abstract, so it is
 * never instantiated, and each member only throws, because the tools read contract bodies rather
 * than run them.
 */
using System;
using System.Diagnostics.Contracts;
using cymeRo.Base.VideoSource;

// ReSharper disable InconsistentNaming
namespace cymeRo.Base.VideoSource.Contracts
{
    [ContractClassFor(typeof(IRangeProperty))]
    internal abstract class RangePropertyContract : IRangeProperty
    {
        public int MinValue
        {
            [Pure]
            get { throw new NotImplementedException(); }
        }

        public int MaxValue
        {
            [Pure]
            get { throw new NotImplementedException(); }
        }

        public int Step
        {
            [Pure]
            get { throw new NotImplementedException(); }
        }

        public string Name
        {
            [Pure]
            get { throw new NotImplementedException(); }
        }

        public object DefaultValue
        {
            [Pure]
            get { throw new NotImplementedException(); }
        }

        public IBooleanProperty AutoModeProperty
        {
            [Pure]
            get { throw new NotImplementedException(); }
        }

        public PropertyScope Scope
        {
            [Pure]
            get { throw new NotImplementedException(); }
        }

        /// <summary>
        /// Pure marks the method as free of side effects, which lets contract conditions elsewhere
        /// call it.
        /// </summary>
        [Pure]
        public bool IsValueCorrect(object value)
        {
            throw new NotImplementedException();
        }

        [Pure]
        public string FormatValue(object value)
        {
            throw new NotImplementedException();
        }
    }
}
