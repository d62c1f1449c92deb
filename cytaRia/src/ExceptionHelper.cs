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

        /// <summary>
        /// An aggregate of one exception gives that exception; any other exception is returned as it is.
        /// </summary>
        public static Exception UnwrapOne(this Exception exception)
        {
            return exception is AggregateException aggregate && aggregate.InnerExceptions.Count == 1 ? aggregate.InnerException : exception;
        }
    }
}
