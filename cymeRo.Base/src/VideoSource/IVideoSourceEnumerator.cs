/*
 * Enumerates video sources; disposing it leaves IVideoSource.Status without a valid value.
 */
using System;
using System.Collections.Generic;

namespace cymeRo.Base.VideoSource
{
    public interface IVideoSourceEnumerator : IDisposable
    {
        bool IsDisposed { get; }

        IEnumerable<IVideoSource> Enumerate();
    }
}
