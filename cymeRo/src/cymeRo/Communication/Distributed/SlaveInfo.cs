/*
 * Describes a slave machine as it advertises itself: its id, host name, service end point,
 * recorder version, video mode and orientation. SlaveInfo is a data contract with value equality
 * over all six fields. SlaveCompatibility compares one SlaveInfo against the local recorder's
 * version, video mode and orientation. It reports two flags, and the slave counts as compatible
 * only when both hold.
 */
using System;
using System.ServiceModel.Channels;
using System.Runtime.Serialization;
using cymeRo.Base;
using System.Net;
using System.Net.Sockets;
using cymeRo.Base.VideoSource;

namespace cymeRo.Communication.Distributed
{
	internal sealed class SlaveCompatibility
	{
		private SlaveCompatibility(bool hasCompatibleVersion,bool hasCompatibleVideoMode)
		{
			this.hasCompatibleVersion=hasCompatibleVersion;
			this.hasCompatibleVideoMode=hasCompatibleVideoMode;
		}
		/// <summary>
		/// slave must not be null. The version test uses Version equality, so every component must
		/// match: 1.2 and 1.2.0 differ, because an unset build number is -1, not 0.
		/// </summary>
		public static SlaveCompatibility Check(Version version,VideoMode videoMode,bool isPortrait,SlaveInfo slave)
		{
			bool hasCompatibleVideoMode;
			bool hasCompatibleVersion=slave.RecorderVersion==version;
			// Video mode and orientation are folded into one flag, so a caller cannot tell which
			// of the two failed.
			hasCompatibleVideoMode=slave.VideoMode.CanBeCompoundedWith(videoMode) && slave.IsPortrait==isPortrait;
			return new SlaveCompatibility(hasCompatibleVersion,hasCompatibleVideoMode);
		}
		private readonly bool hasCompatibleVersion;
		private readonly bool hasCompatibleVideoMode;
		public bool HasCompatibleVersion { get { return hasCompatibleVersion; } }
		public bool HasCompatibleVideoMode { get { return hasCompatibleVideoMode; } }
		public bool IsCompatible { get {
			return
				HasCompatibleVersion &&
				HasCompatibleVideoMode;
		} }
	}

	[DataContract]
	internal class SlaveInfo:INetworkIdentity,IEquatable<SlaveInfo>
	{
		[DataMember] readonly Guid advertisingId;

		[DataMember] readonly string hostName;
		[DataMember] readonly IPEndPoint serviceEndPoint;
		[DataMember] readonly Version recorderVersion;
		[DataMember] readonly VideoMode videoMode;
		[DataMember] readonly bool isPortrait;

		public SlaveInfo(Guid advertisingId,string hostName,IPEndPoint serviceEndPoint,Version recorderVersion,VideoMode videoMode,bool isPortrait)
		{
			this.advertisingId=advertisingId;
			this.hostName=hostName;
			this.serviceEndPoint=serviceEndPoint;
			this.recorderVersion=recorderVersion;
			this.videoMode=videoMode;
			this.isPortrait=isPortrait;
		}

		public Guid AdvertisingId { get { return advertisingId; } }
		/// <summary>
		/// Falls back to the end point's address text when the advertised host name is null or
		/// empty.
		/// </summary>
		public string HostName { get { return string.IsNullOrEmpty(hostName)?serviceEndPoint.Address.ToString():hostName; } }
		public IPAddress IPAddress { get { return serviceEndPoint.Address; } }
		public IPEndPoint ServiceEndPoint { get { return serviceEndPoint; } }
		public Version RecorderVersion { get { return recorderVersion; } }
		public VideoMode VideoMode { get { return videoMode; } }
		public bool IsPortrait { get { return isPortrait; } }

		public override string ToString()
		{
			// Prints the raw host name without the address fallback and leaves out the advertising
			// id.
			return string.Format(
				"Slave info: host name={0}, service end-point={1}, recorder version={2}, video mode={3}, isPortrait={4}",
				hostName,serviceEndPoint,recorderVersion,videoMode,isPortrait);
		}

		#region IEquatable implementation
		/// <summary>
		/// Host names are compared as stored, so a null name and an empty name make two entries
		/// unequal.
		/// </summary>
		public bool Equals(SlaveInfo other)
		{
			if((object)other==null)
				return false;
			return
				advertisingId.Equals(other.advertisingId) &&
				hostName==other.hostName &&
				serviceEndPoint.Equals(other.serviceEndPoint) &&
				recorderVersion.Equals(other.recorderVersion) &&
				videoMode==other.videoMode &&
				isPortrait==other.isPortrait;
		}
		public override bool Equals(object obj) { return Equals(obj as SlaveInfo); }
		/// <summary>
		/// A null host name hashes like an empty one. That is allowed, because equal objects still
		/// get equal hashes.
		/// </summary>
		public override int GetHashCode() { return advertisingId.GetHashCode() ^ (hostName??string.Empty).GetHashCode() ^ serviceEndPoint.GetHashCode() ^ recorderVersion.GetHashCode() ^ videoMode.GetHashCode() ^ (isPortrait?123:0); }
		/// <summary>
		/// The casts to object stop these null checks from calling this operator again.
		/// </summary>
		public static bool operator==(SlaveInfo left,SlaveInfo right) { return (object)left==null ? (object)right==null : left.Equals(right); }
		public static bool operator!=(SlaveInfo left,SlaveInfo right) { return !(left==right); }
		#endregion
	}
}
