/*
 * Reports bytes sent and received and elapsed seconds, and gets or sets the exception handler.
 */
using System;

internal interface IErrorReporting
{
    long GetBytesSent();
    long GetBytesReceived();
    double GetElapsedSeconds();
    Action<Exception> GetErrorHandler();
    void SetErrorHandler(Action<Exception> handler);
}
