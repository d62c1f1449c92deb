/*
 * Defines the WCF contract for controlling a remote recorder, along with the status enum and data
 * contracts that its calls return. Connect hands back a connection id that every other operation
 * takes, so it has to be called first. Ping reports the current SlaveStatus, frame rate and
 * BackgroundStatus. The SlaveStatus members name the recording stages in order: preparing,
 * prepared, recording, stopping and stopped. Every operation reports success as a Boolean and
 * returns any other result through out parameters.
 */
using System;
using System.Net;
using System.ServiceModel;
using cymeRo.Base;
using cymeRo.Base.VideoSource;
using System.Runtime.Serialization;

namespace cymeRo.Communication.MainOperations
{
	/// <summary>
	/// Each member has an explicit value, so reordering the members does not change their numbers.
	/// EvaluatingBackground follows the recording stages at 7.
	/// </summary>
	enum SlaveStatus : int
	{
		NotConnected		= 0,
		Ready				= 1,
		RecordingPreparing	= 2,
		RecordingPrepared	= 3,
		Recording			= 4,
		RecordingStopping	= 5,
		RecordingStopped	= 6,
		EvaluatingBackground = 7
	}

	[DataContract]
	struct BackgroundStatus
	{
		[DataMember]
		public Boolean	IsEvaluated;
		[DataMember]
		public Boolean	WereBodiesDetected;
		[DataMember]
		public Boolean	NotEnoughFloorPoints;
		/// <summary>
		/// Nullable, so this area can be absent, unlike the Boolean flags next to it, which always
		/// hold a value.
		/// </summary>
		[DataMember]
		public Single?	MinimumBackgroundArea;
		[DataMember]
		public Boolean	IsBackgroundAreaLow;
	}

	[DataContract]
	struct PingData
	{
		[DataMember]
		public long					SequentialNumber;
		[DataMember]
		public TimeSpan				TimeStamp;
		[DataMember]
		public SlaveStatus			SlaveStatus;
		[DataMember]
		public float				FramesPerSecond;
		[DataMember]
		public BackgroundStatus		BackgroundStatus;
	}

	[ServiceContract(ProtectionLevel = System.Net.Security.ProtectionLevel.None)]
	internal interface ISlaveService
	{
		[OperationContract]
		Boolean Connect(String masterHostName, Guid advertisingId, out Guid connectionId);

		[OperationContract]
		Boolean Reconnect(Guid connectionId);

		[OperationContract]
		Boolean Disconnect(Guid connectionId);

		/// <summary>
		/// The caller passes a sequence number, and the reply carries its own SequentialNumber and
		/// TimeStamp inside PingData.
		/// </summary>
		[OperationContract]
		Boolean Ping(Guid connectionId, Int64 sequentialNumber, out PingData pingData);

		[OperationContract]
		Boolean PrepareForRecording(Guid connectionId, VideoMode videoMode, String videoFileName, Double realFps, String recordingId);

		[OperationContract]
		Boolean StartRecording(Guid connectionId, TimeSpan startTimeStamp);

		[OperationContract]
		Boolean StopRecording(Guid connectionId);

		[OperationContract]
		Boolean ConcludeRecording(Guid connectionId, out SlaveRecordingResult recordingResult);

		/// <summary>
		/// Takes a duration per camera and returns the expected total duration, so the caller
		/// learns how long the whole evaluation may run.
		/// </summary>
		[OperationContract]
		Boolean EvaluateBackground(Guid connectionId, TimeSpan durationPerCamera, out TimeSpan expectedTotalDuration);

		[OperationContract]
		Boolean DiscardBackground(Guid connectionId);

		/// <summary>
		/// Returns the IPEndPoint at which the started service can be reached.
		/// </summary>
		[OperationContract]
		Boolean StartFileTransferService(Guid connectionId, out IPEndPoint serviceEndPoint);

		[OperationContract]
		Boolean DeleteVideoFile(Guid connectionId, String videoFullPathName);

		[OperationContract]
		Boolean Reset(Guid connectionId);
	}
}
