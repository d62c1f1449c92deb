/*
 * Disposable session with settings and session info that opens asynchronously to a bool result and
 * exposes an IOException error.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

internal interface IStreamSession : IDisposable
{
    ChannelSettings GetSettings();
    FrameBuffer3 GetSessionInfo();
    bool IsOpen();
    IOException GetError();
    Task<bool> OpenAsync(CancellationToken cancellationToken);
}
