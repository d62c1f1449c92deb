/*
 * Contract for entering and leaving live mode, with a query of the current state and an event for
 * its changes.
 */
using System;
using cymeRo.Recorder.Settings;
using cytaRia;


namespace cymeRo.Recorder.ViewModel;

internal interface ILiveModeManager
{
    /// <summary>
    /// Takes the parent's identifier, this item's position among its siblings and a chronometer for
    /// timing.
    /// </summary>
    void EnterLiveMode(
        Guid parentAdvertisingId,
        int orderIndexAmongSiblings,
        IChronometer syncedWithMasterChronometer);
    void ExitLiveMode();
    bool IsInLiveMode
    {
        get;
    }
    event EventHandler IsInLiveModeChanged;
}
