using System;
using System.Net;
using System.Runtime.Serialization;
using System.ServiceModel;

using cymeRo.Base.VideoSource;

namespace cymeRo.Communication.Distributed.MainOperations
{
    /// <summary>
    /// Provides the contract for remote control of a slave.
    /// </summary>
    /// <remarks>
    /// If any of the called methods throws an exception, it is delivered as a FaultException to the master.
    /// </remarks>
    [ServiceContract(ProtectionLevel = System.Net.Security.ProtectionLevel.None)]
    internal interface ISlaveService
    {
        /// <summary>
        /// Sends the master's chronometer value along with the connection request, and returns the
        /// id that every later call needs.
        /// </summary>
        [OperationContract]
        bool Connect(string masterHostName, Guid advertisingId, TimeSpan masterChronometerCurrentValue, out Guid connectionId);
        [OperationContract]
        bool Disconnect(Guid connectionId);
        /// <summary>
        /// The sequence number comes back in PingData, so a reply can be matched to its request. A
        /// null time correction means no correction is sent.
        /// </summary>
        [OperationContract]
        bool Ping(Guid connectionId, long sequentialNumber, int? timeCorrectionMs, out PingData pingData);
        /// <summary>
        /// Must run before StartRecording; the status goes to RecordingPreparing and then
        /// RecordingPrepared.
        /// </summary>
        [OperationContract]
        bool PrepareForRecording(Guid connectionId, VideoMode videoMode, string videoFileName, double realFps, string recordingId);
        /// <summary>
        /// The start time stamp comes from the master, so every slave's recording starts on the
        /// same time base.
        /// </summary>
        [OperationContract]
        bool StartRecording(Guid connectionId, TimeSpan startTimeStamp);
        [OperationContract]
        bool StopRecording(Guid connectionId);
        /// <summary>
        /// Called once recording has stopped; gives the result of that recording.
        /// </summary>
        [OperationContract]
        bool ConcludeRecording(Guid connectionId, out SlaveRecordingResult recordingResult);
        /// <summary>
        /// Returns the expected total duration so the master can wait that long; progress is
        /// reported through BackgroundStatus in PingData.
        /// </summary>
        [OperationContract]
        bool EvaluateBackground(Guid connectionId, TimeSpan durationPerCamera, out TimeSpan expectedTotalDuration);
        [OperationContract]
        bool DiscardBackground(Guid connectionId);
        /// <summary>
        /// Returns the end point the master connects to with IFileTransferService.
        /// </summary>
        [OperationContract]
        bool StartFileTransferService(Guid connectionId, out IPEndPoint serviceEndPoint);
        [OperationContract]
        bool DeleteVideoFile(Guid connectionId, string videoFullPathName);
        [OperationContract]
        bool Reset(Guid connectionId);
        /// <summary>
        /// The parent id and the order index place this slave among the other sources that share
        /// the same live parent.
        /// </summary>
        [OperationContract]
        bool EnterLiveMode(Guid connectionId, Guid parentLiveAdvertisingId, int orderIndexAmongSiblings);
        [OperationContract]
        bool ExitLiveMode(Guid connectionId);
    }

    /// <summary>
    /// Represents a status of a slave.
    /// </summary>
    internal enum SlaveStatus
    {
        /// <summary>
        /// Ping carries this value over the wire as an integer, so changing the order of the
        /// members changes what older peers read.
        /// </summary>
        NotConnected,
        Ready,
        RecordingPreparing,
        RecordingPrepared,
        Recording,
        RecordingStopping,
        RecordingStopped,
        EvaluatingBackground,
        LiveMode
    }

    /// <summary>
    /// Represents a state of background evaluation in progress.
    /// </summary>
    [DataContract]
    internal struct BackgroundStatus
    {
        /// <summary>
        /// Whether all images have been evaluated.
        /// </summary>
        [DataMember]
        public bool IsEvaluated;
        /// <summary>
        /// Whether any body was detected on any depth image.
        /// </summary>
        [DataMember]
        public bool WereBodiesDetected;
        /// <summary>
        /// Whether there weren't enough floor points for background evaluation.
        /// </summary>
        [DataMember]
        public bool NotEnoughFloorPoints;
        /// <summary>
        /// Minimum background area over all evaluated images, in square meters.
        /// </summary>
        [DataMember]
        public float? MinimumBackgroundArea;
        /// <summary>
        /// Whether the minimum background area is lower than the recommended one.
        /// </summary>
        [DataMember]
        public bool IsBackgroundAreaLow;
    }

    /// <summary>
    /// Represents data returned by Ping.
    /// </summary>
    [DataContract]
    internal struct PingData
    {
        /// <summary>
        /// Echoes the sequential number sent with Ping.
        /// </summary>
        [DataMember]
        public long SequentialNumber;
        [DataMember]
        public TimeSpan TimeStamp;
        [DataMember]
        public SlaveStatus SlaveStatus;
        [DataMember]
        public float FramesPerSecond;
        [DataMember]
        public BackgroundStatus BackgroundStatus;
    }
}
