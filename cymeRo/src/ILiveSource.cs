using System;
using System.Net;

internal interface ILiveSource
{
    cymeRo.Communication.Realtime.MainOperations.LiveSourceStatus Status { get; }
    float MinimumCaptureFramesPerSecond { get; }
    IPEndPoint GetEndPoint(string host, Guid id);
    void ForceDisconnect();
    void Disconnect();
    /// <summary>
    /// Reports failure through the return value and the error out parameter rather than by
    /// throwing. Timeout can be null.
    /// </summary>
    bool TryGetDelay(bool force, TimeSpan? timeout, out TimeSpan delay, out string error);
    void UploadTriangles(Triangle[] triangles, float scale);
    void Restart2();
    void SetCredentials(string user, string password);
    void TriggerRecording();
    void Open();
    void SendCommand(string command);
}
