using System;

internal interface IBackgroundTask
{
    string GetName();
    string GetDescription();
    cymeRo.Core.Tasks.TaskStatus Status { get; }
    string ErrorMessage { get; }
    double Progress { get; }
    TimeSpan Elapsed { get; }
    /// <summary>
    /// Null when the remaining time cannot be estimated.
    /// </summary>
    TimeSpan? GetRemainingTime();
    /// <summary>
    /// Handlers are added and removed through methods, so callers must remove the same delegate
    /// instance they added.
    /// </summary>
    void AddStatusChangedHandler(EventHandler handler);
    void RemoveStatusChangedHandler(EventHandler handler);
    void Start();
    void Pause();
    void Resume();
    void Cancel();
}
