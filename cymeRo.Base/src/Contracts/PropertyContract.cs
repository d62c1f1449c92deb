/*
 * Implements IProperty in an abstract internal class whose four properties and two methods all
 * throw NotImplementedException; none are virtual, so a subclass cannot override them and would
 * have to re-implement IProperty to supply its own.
 */
using System;

namespace cymeRo.Base.Contracts
{
        internal abstract class PropertyContract : IProperty
        {
            public string Name => throw new NotImplementedException();
            public object DefaultValue => throw new NotImplementedException();
            public PropertyUsage Usage => throw new NotImplementedException();
            public IBooleanProperty AutoModeProperty => throw new NotImplementedException();

            public bool IsValueCorrect(object value) => throw new NotImplementedException();
            public string FormatValue(object value) => throw new NotImplementedException();
        }
}
