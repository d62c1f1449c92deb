/// <summary>
/// Contract for an object that can be activated, suspended and resumed, with CanSuspend as a
/// separate query.
/// </summary>
internal interface IActivationState
{
    bool IsActive { get; }
    bool HasBeenActivated { get; }
    void Activate();
    bool CanSuspend();
    bool IsSuspended { get; }
    void Suspend();
    void Resume();
}
