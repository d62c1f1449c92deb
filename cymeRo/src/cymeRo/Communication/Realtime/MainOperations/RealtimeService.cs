/*
 * Defines the WCF contract for a recorder that can also broadcast live, together with its own
 * status enum and ping data. Connect supplies the connection id that every other call takes.
 * PrepareForBroadcasting returns an error message through an out string. StartBroadcasting takes a
 * start time, camera orientations and an actor height. These SlaveStatus and PingData types are
 * separate from the MainOperations ones, and they have no background fields.
 */
using System;
using System.Net;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace cymeRo.Communication.Realtime.MainOperations
{
	[ServiceContract(ProtectionLevel = System.Net.Security.ProtectionLevel.None)]
	internal interface ISlaveService
	{
		[OperationContract]
		Boolean Connect(String studioHostName, Guid advertisingId, out Guid connectionId);

		[OperationContract]
		Boolean Reconnect(Guid connectionId);

		[OperationContract]
		Boolean Disconnect(Guid connectionId);

		/// <summary>
		/// Unlike the MainOperations Ping, this one takes no sequence number.
		/// </summary>
		[OperationContract]
		Boolean Ping(Guid connectionId, out PingData pingData);

		[OperationContract]
        Boolean PrepareForRecording(Guid connectionId, String videoFileName);

		[OperationContract]
		Boolean StartRecording(Guid connectionId, TimeSpan startTimeStamp);

		[OperationContract]
		Boolean StopRecording(Guid connectionId);

		[OperationContract]
        Boolean StartLiveBroadcastService(Guid connectionId, out IPEndPoint serviceEndPoint);

		[OperationContract]
		Boolean Reset(Guid connectionId);

		[OperationContract]
		Boolean PrepareForBroadcasting(Guid connectionId, out String errorMessage);

		[OperationContract]
		Boolean StartBroadcasting(Guid connectionId, TimeSpan startTimeStamp, CameraOrientationData[] cameraOrientations, Single actorHeight);

		[OperationContract]
		Boolean StopBroadcasting(Guid connectionId);
	}

	/// <summary>
	/// Here 7 to 9 are broadcasting states, while the MainOperations enum uses 7 for
	/// EvaluatingBackground, so the two enums do not match by number.
	/// </summary>
	enum SlaveStatus : int
	{
		NotConnected = 0,
		Ready = 1,
		RecordingPreparing = 2,
		RecordingPrepared = 3,
		Recording = 4,
		RecordingStopping = 5,
		RecordingStopped = 6,
		BroadcastingPreparing = 7,
		BroadcastingPrepared = 8,
		Broadcasting = 9
	}

	[DataContract]
	struct PingData
	{
		[DataMember]
		public long			SequentialNumber;
		[DataMember]
		public TimeSpan		TimeStamp;
		[DataMember]
		public SlaveStatus	SlaveStatus;
		[DataMember]
		public float		FramesPerSecond;
	}
}
