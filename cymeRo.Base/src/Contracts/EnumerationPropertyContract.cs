/*
 * Satisfies IEnumerationProperty with an abstract internal class in which every member throws
 * NotImplementedException when read or called, so the type compiles against the interface without
 * supplying any values.
 */
using System;
using System.Collections.Generic;

namespace cymeRo.Base.Contracts
{
        internal abstract class EnumerationPropertyContract : IEnumerationProperty
        {
            /// <summary>
            /// Reading AllValues throws at once rather than yielding an empty sequence, so a
            /// foreach over it fails before its first iteration.
            /// </summary>
            public IEnumerable<object> AllValues => throw new NotImplementedException();
            public string Name => throw new NotImplementedException();
            public object DefaultValue => throw new NotImplementedException();
            public IBooleanProperty AutoModeProperty => throw new NotImplementedException();
            public PropertyUsage Usage => throw new NotImplementedException();

            public bool IsValueCorrect(object value) => throw new NotImplementedException();
            public string FormatValue(object value) => throw new NotImplementedException();
        }
}
