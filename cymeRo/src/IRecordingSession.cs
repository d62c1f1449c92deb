/*
 * Recording session that adds an ID, status event handlers, a chronometer, a start call and
 * statistics to error reporting, and that takes actor takes, heights and T-poses by actor index.
 */
using System;
using System.Collections.Generic;
using cytaRia;
using cymeRo.Core.Recording;
using zalleLixSkeletonModels;

internal interface IRecordingSession : IErrorReporting
{
    int GetSessionId();
    void AddStatusHandler(EventHandler handler);
    void RemoveStatusHandler(EventHandler handler);
    void SetChronometer(IChronometer chronometer);
    void Start();
    RecordingStatisticsContainer Statistics { get; }
    void ApplyTakes(IActorDataProvider actorData, int actorIndex);
    void SetActorHeights(int actorIndex, IEnumerable<ActorHeightData> heights);
    void SetActorTPoses(int actorIndex, IEnumerable<ActorTPoseData> tPoses, int count);
}
