using System;
using cymeRo.Base;

namespace cymeRo.Recorder.ViewModel
{
    /// <summary>
    /// A device of the device list: its source, whether it is chosen for recording, and its status
    /// (an error, or a warning, with the source's message).
    /// </summary>
    internal interface IDeviceViewModel
    {
        ISourceBase Source { get; }
        string ModelName { get; }
        bool IsEnabled { get; set; }
        event EventHandler IsEnabledChanged;
        bool IsErrorStatus { get; }
        bool IsWarningStatus { get; }
        string Status { get; }
        event EventHandler IsErrorStatusChanged;
    }
}
