using System;
using System.Runtime.ExceptionServices;

namespace cytaRia
{
    public static class ExceptionHelper
    {
        /// <summary>
        /// Rethrows the first inner exception with its original stack trace.
        /// </summary>
        public static void ThrowInner(AggregateException exception)
        {
            ExceptionDispatchInfo.Capture(exception.InnerException).Throw();
        }
    }
}
