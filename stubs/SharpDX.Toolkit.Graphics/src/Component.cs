// Stand-in for SharpDX.Component of the SharpDX 2.x core library (dropped from the served SharpDX 4.x core): the
// disposable base of the Toolkit's graphics objects and of zalmeRa's D3DImageTextureHandler.
using System;

namespace SharpDX
{
    /// <summary>
    /// Disposes what was handed to <see cref="ToDispose{T}"/> when the component is disposed.
    /// </summary>
    public abstract class Component : IDisposable
    {
        private readonly DisposeCollector disposeCollector = new DisposeCollector();

        public bool IsDisposed { get; private set; }

        public void Dispose()
        {
            if (!IsDisposed)
            {
                Dispose(true);
                IsDisposed = true;
            }
        }

        protected virtual void Dispose(bool disposeManagedResources)
        {
            if (disposeManagedResources)
                disposeCollector.DisposeAndClear();
        }

        protected internal T ToDispose<T>(T toDisposeArg)
        {
            return disposeCollector.Collect(toDisposeArg);
        }

        protected internal void RemoveAndDispose<T>(ref T objectToDispose)
        {
            disposeCollector.RemoveAndDispose(ref objectToDispose);
        }
    }
}
