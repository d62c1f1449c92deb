/*
 * Controls one slave node: it reports SlaveStatus, frame rate and BackgroundStatus, and has calls
 * to connect, to prepare, start and stop recordings, to reset the background and to enter live
 * mode.
 */
using System;
using System.Net;
using cytaRia;
using cymeRo.Base.Statistics;
using cymeRo.Base.VideoSource;
using cymeRo.Communication.Distributed.MainOperations;

internal interface ISlaveNode
{
    SlaveStatus Status { get; }
    float GetFrameRate();
    BackgroundStatus GetBackgroundStatus();
    void Connect(string hostName, Guid advertisingId);
    void Disconnect();
    void StopRecording();
    void PrepareRecording(VideoMode videoMode, string videoFileName, double realFps, string recordingId);
    void StartRecording(IChronometer chronometer);
    void PrepareBroadcast();
    /// <summary>
    /// Results come back only through out parameters, with an error given as an Exception value.
    /// </summary>
    void GetRecordingResult(out string videoFileName, out VideoRecordStatistics statistics, out Exception error);
    /// <summary>
    /// Takes a per-camera duration and yields the expected total duration.
    /// </summary>
    void GetTimeShift(TimeSpan durationPerCamera, out TimeSpan expectedTotalDuration);
    void ResetBackground();
    void GetServiceEndPoint(out IPEndPoint serviceEndPoint);
    void SetRecordingId(string recordingId);
    void CancelPreparation();
    /// <summary>
    /// Live mode ties the node to a parent advertising ID and a sibling order index, and takes a
    /// chronometer.
    /// </summary>
    void SetLiveMode(Guid parentLiveAdvertisingId, int orderIndexAmongSiblings, IChronometer chronometer);
    void Shutdown();
}
