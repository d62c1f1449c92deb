/*
 * Raw data provider that describes a recording: its settings, frame rate, ID, nullable per-frame
 * times and frame entries.
 */
using System.Collections.Generic;

internal interface IRecordingInfo : IRawDataProvider
{
    CaptureOptions GetSettings();
    double FramesPerSecond { get; }
    string GetRecordingId();
    IReadOnlyList<double?> GetFrameTimes();
    IReadOnlyList<IFrameSourceInfo> GetFrameEntries();
}
