/*
 * Gathers the disposables passed to ToDispose and disposes them all together; null arguments are
 * returned untracked.
 */
using System;
using SharpDX;

namespace zalmeRa
{
	public class DisposableComponent : IDisposable
	{
		protected readonly DisposeCollector disposeCollector = new DisposeCollector();
		public T ToDispose<T>(T toDisposeArg)
		{
			return toDisposeArg == null ? default : disposeCollector.Collect(toDisposeArg);
		}

		public virtual void Dispose()
		{
			disposeCollector.DisposeAndClear();
		}
	}
}
