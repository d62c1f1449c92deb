/*
 * Implements ISoundSourceProvider in an abstract internal class whose Enumerate and Dispose both
 * throw NotImplementedException, so neither listing sources nor disposing the provider completes.
 */
using System;
using System.Collections.Generic;

namespace cymeRo.Base.SoundSource.Contracts
{
    internal abstract class SoundSourceProviderContract : ISoundSourceProvider
    {
        #region ISoundSourceProvider

        public IEnumerable<ISoundSource> Enumerate() => throw new NotImplementedException();

        #endregion

        #region IDisposable

        public void Dispose() => throw new NotImplementedException();

        #endregion
    }
}
