using System;

namespace cytaRia
{
    public static class DisposableHelper
    {
        static readonly TraceWriter trace = new TraceWriter(typeof(DisposableHelper));

        /// <summary>
        /// Disposes the object unless it is null. An exception thrown by Dispose is traced and
        /// not passed on, so the caller's own cleanup goes on.
        /// </summary>
        public static void SafeDispose(this IDisposable disposable)
        {
            if (disposable == null)
            {
                return;
            }
            try
            {
                disposable.Dispose();
            }
            catch (Exception ex)
            {
                trace.Warning(ex, "Dispose of {0} failed", disposable.GetType());
            }
        }

        /// <summary>
        /// Safely disposes each item that is disposable; the others are skipped.
        /// </summary>
        public static void SafeDispose(params object[] items)
        {
            if (items == null)
            {
                return;
            }
            foreach (object item in items)
            {
                SafeDispose(item as IDisposable);
            }
        }

        /// <summary>
        /// Clears the reference, then safely disposes what it held.
        /// </summary>
        public static void SafeDisposeAndClear<T>(ref T disposable) where T : class, IDisposable
        {
            T value = disposable;
            disposable = null;
            SafeDispose(value);
        }
    }
}
