/*
 * Drives recording and broadcasting, pairing Can-queries with the prepare, start and stop calls
 * and handing out each mode's handle or event arguments.
 */
using cytaRia;
using cymeRo.Recorder.Managers;

internal interface IRecorderControl
{
    RecordingHandle GetRecordingHandle();
    bool CanPrepareRecording();
    bool CanStartRecording();
    bool IsRecording { get; }
    bool CanStopRecording();
    void PrepareRecording(string fileName, double framesPerSecond, CaptureOptions options, string recordingId);
    /// <summary>
    /// Recording takes its chronometer when it starts, while broadcasting takes its chronometer
    /// through a separate setter.
    /// </summary>
    void StartRecording(IChronometer chronometer);
    RecordingEventArgs GetRecordingArgs();
    bool CanStartBroadcast();
    bool IsBroadcasting { get; }
    bool CanStopBroadcast();
    void StartBroadcast(double framesPerSecond, bool lowResolution);
    void SetBroadcastChronometer(IChronometer chronometer);
    BroadcastingEventArgs GetBroadcastingArgs();
}
