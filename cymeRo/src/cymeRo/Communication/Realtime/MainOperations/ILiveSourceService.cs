using System;
using System.Net;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace cymeRo.Communication.Realtime.MainOperations
{
    /// <summary>
    /// Provides the contract for remote control of a live source.
    /// </summary>
    /// <remarks>
    /// If any of the called methods throws an exception, it is delivered as a FaultException to the studio.
    /// </remarks>
    [ServiceContract(ProtectionLevel = System.Net.Security.ProtectionLevel.None)]
    internal interface ILiveSourceService
    {
        /// <summary>
        /// Also returns the end point of the streaming service that the studio reads the stream
        /// from.
        /// </summary>
        [OperationContract]
        bool Connect(string studioHostName, Guid advertisingId, out Guid connectionId, out IPEndPoint streamingServiceEndPoint);
        [OperationContract]
        bool Disconnect(Guid connectionId);
        [OperationContract]
        bool Ping(Guid connectionId, out PingData pingData);
        [OperationContract]
        bool PrepareForRecording(Guid connectionId, string videoFileName, string recordingId);
        [OperationContract]
        bool StartRecording(Guid connectionId);
        [OperationContract]
        bool StopRecording(Guid connectionId);
        /// <summary>
        /// Returns the time shift it settled on, which may differ from the suggested one. The error
        /// message explains a false result.
        /// </summary>
        [OperationContract]
        bool PrepareForBroadcasting(Guid connectionId, bool lowResolution, TimeSpan? suggestedTimeShift, out TimeSpan resultTimeShift, out string errorMessage);
        /// <summary>
        /// Takes the camera orientations and the actor height that broadcasting uses.
        /// </summary>
        [OperationContract]
        bool StartBroadcasting(Guid connectionId, CameraOrientationData[] cameraOrientations, float actorHeight);
        [OperationContract]
        bool StopBroadcasting(Guid connectionId);
    }

    /// <summary>
    /// Represents a status of a live source.
    /// </summary>
    internal enum LiveSourceStatus
    {
        /// <summary>
        /// Sent over the wire as an integer, so the order of the members must stay stable.
        /// </summary>
        NotConnected,
        Connecting,
        RecordingPreparing,
        RecordingPrepared,
        Recording,
        RecordingStopping,
        BroadcastingPreparing,
        BroadcastingPrepared,
        Broadcasting
    }

    /// <summary>
    /// Represents data returned by Ping.
    /// </summary>
    [DataContract]
    internal struct PingData
    {
        [DataMember]
        public LiveSourceStatus LiveSourceStatus;
        [DataMember]
        public float FramesPerSecond;
    }
}
