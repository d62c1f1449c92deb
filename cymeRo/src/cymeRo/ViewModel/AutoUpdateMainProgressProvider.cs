/*
 * Adapts an AutoUpdateHandler to IProgressReporter. The constructor subscribes to changes of the
 * handler's IsInProgress and Progress properties. Either change raises this object's
 * ProgressChanged with empty arguments, so listeners re-read Progress. Progress is null while no
 * update runs and otherwise the handler's value. Dispose removes both subscriptions using the same
 * handler methods; until it is called, changes keep being forwarded.
 */
using System;
using System.Windows;
using cymeRo.ViewModel;
using zensaNix;

namespace cymeRo.ViewModel;

internal class AutoUpdateMainProgressProvider : IProgressReporter, IDisposable
{
    private readonly AutoUpdateHandler autoUpdateHandler;

    public AutoUpdateMainProgressProvider(AutoUpdateHandler autoUpdateHandler)
    {
        this.autoUpdateHandler = autoUpdateHandler;
        ControlHelper.AddPropertyValueChangedHandler(autoUpdateHandler,
                                                    AutoUpdateHandler.IsInProgressProperty,
                                                    AutoUpdateHandler_IsInProgressChanged);
        ControlHelper.AddPropertyValueChangedHandler(autoUpdateHandler,
                                                    AutoUpdateHandler.ProgressProperty,
                                                    AutoUpdateHandler_ProgressChanged);
    }

    public void Dispose()
    {
        ControlHelper.RemovePropertyValueChangedHandler(autoUpdateHandler,
                                            AutoUpdateHandler.IsInProgressProperty,
                                            AutoUpdateHandler_IsInProgressChanged);
        ControlHelper.RemovePropertyValueChangedHandler(autoUpdateHandler,
                                            AutoUpdateHandler.ProgressProperty,
                                            AutoUpdateHandler_ProgressChanged);
    }

    public double? Progress
    {
        get
        {
            // Callers see null rather than the handler's last Progress value whenever IsInProgress
            // is false.
            if (!autoUpdateHandler.IsInProgress)
                return null;

            return autoUpdateHandler.Progress;
        }
    }

    public event EventHandler? ProgressChanged;

    /// <summary>
    /// A start or stop switches the reported value between null and a number, so this forwards
    /// exactly like a progress change.
    /// </summary>
    private void AutoUpdateHandler_IsInProgressChanged(object? sender, EventArgs args)
    {
        if (ProgressChanged != null)
            ProgressChanged.Invoke(this, EventArgs.Empty);
    }

    private void AutoUpdateHandler_ProgressChanged(object? sender, EventArgs args)
    {
        if (ProgressChanged != null)
            ProgressChanged(this, EventArgs.Empty);
    }
}
