/// <summary>
/// What the recording session is doing: the state IRecorderControl.GetRecordingHandle reports.
/// </summary>
internal enum RecordingHandle
{
    Idle,
    Recording,
    Broadcasting,
    RecordingAndBroadcasting
}
