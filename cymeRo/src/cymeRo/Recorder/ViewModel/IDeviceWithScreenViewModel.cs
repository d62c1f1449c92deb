/*
 * Extends the device view model with a settable Index, an optional screen-controls context, and
 * selection, recording and broadcasting flags. The two full-screen combinations are read-only, so
 * implementers derive them.
 */
using cymeRo.ViewModel;


namespace cymeRo.Recorder.ViewModel;

internal interface IDeviceWithScreenViewModel : IDeviceViewModel
{
    int Index
    {
        get;
        set;
    }
    IScreenControlsDataContext? Screen
    {
        get;
    }
    bool IsScreenSelected
    {
        get;
        set;
    }
    bool IsRecording
    {
        get;
        set;
    }
    bool IsRecordingAndFullScreen
    {
        get;
    }
    bool IsBroadcasting
    {
        get;
        set;
    }
    bool IsBroadcastingAndFullScreen
    {
        get;
    }
}
