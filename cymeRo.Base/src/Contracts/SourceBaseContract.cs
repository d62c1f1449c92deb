/*
 * Provides ISourceBase as an abstract internal class in which the three descriptive strings,
 * property get and set, the enabled check and the property list each throw NotImplementedException
 * when used.
 */
using System;
using System.Collections.Generic;

namespace cymeRo.Base.Contracts
{
    internal abstract class SourceBaseContract : ISourceBase
    {
        public string ModelName => throw new NotImplementedException();
        public string ModelImageResourceName => throw new NotImplementedException();
        public string DevicePath => throw new NotImplementedException();

        /// <summary>
        /// SetProperty throws before returning, so its bool result is never produced and no value
        /// is stored.
        /// </summary>
        public bool SetProperty(IProperty property, object value)
            => throw new NotImplementedException();

        public object GetProperty(IProperty property)
            => throw new NotImplementedException();

        public bool IsPropertyEnabled(IProperty property)
            => throw new NotImplementedException();

        public IEnumerable<IProperty> AllProperties
            => throw new NotImplementedException();
    }
}
