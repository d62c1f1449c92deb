/*
 * Declares a disposable provider that enumerates the available sound sources.
 */
using System;
using System.Collections.Generic;

namespace cymeRo.Base.SoundSource
{
	public interface ISoundSourceProvider : IDisposable
	{
		IEnumerable<ISoundSource> Enumerate();
	}
}
