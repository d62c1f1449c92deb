/*
 * Disposable, change-notifying holder of a recording's RecordViewModel that also reports whether
 * it has been disposed.
 */
using System;
using System.ComponentModel;
using cymeRo.Records.ViewModel;


namespace cymeRo.Recorder.ViewModel;

internal interface IRecordingResults : IDisposable, INotifyPropertyChanged
{
    bool IsDisposed
    {
        get;
    }
    RecordViewModel Record
    {
        get;
    }
}
