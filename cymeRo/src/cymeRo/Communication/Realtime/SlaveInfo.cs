/*
 * Describes a slave as advertised on the network: its advertising id, host name, service endpoint,
 * API version and video mode, with fields marked for DataContract serialization. Equality and
 * hashing cover all five fields. SlaveCompatibility reads APIVersion and VideoMode to judge
 * whether a slave can be used.
 */
using System;
using System.Net;
using System.Runtime.Serialization;

namespace cymeRo.Communication.Realtime
{
	[DataContract]
	internal class SlaveInfo : IEquatable<SlaveInfo>
	{
		[DataMember]
		private readonly Guid advertisingId;
		[DataMember]
		private readonly string hostName;
		[DataMember]
		private readonly IPEndPoint serviceEndPoint;
		[DataMember]
		private readonly Version apiVersion;
		[DataMember]
		private readonly string videoMode;

		public SlaveInfo(Guid advertisingId, string hostName, IPEndPoint serviceEndPoint, Version recorderVersion, string videoMode)
		{
			this.advertisingId = advertisingId;
			this.hostName = hostName;
			this.serviceEndPoint = serviceEndPoint;
			// The recorderVersion argument is stored as the API version that APIVersion returns.
			this.apiVersion = recorderVersion;
			this.videoMode = videoMode;
		}

		public Guid AdvertisingId
		{
			get { return advertisingId; }
		}

		public string HostName
		{
			get
			{
				if (string.IsNullOrEmpty(hostName))
					return serviceEndPoint.Address.ToString();
				else
					return hostName;
			}
		}

		public IPAddress IPAddress
		{
			get { return serviceEndPoint.Address; }
		}

		public IPEndPoint ServiceEndPoint
		{
			get { return serviceEndPoint; }
		}

		public Version APIVersion
		{
			get { return apiVersion; }
		}

		public string VideoMode
		{
			get { return videoMode; }
		}

		public override string ToString()
		{
			return string.Format("HostName={0}, ServiceEndPoint={1}, APIVersion={2}, videoMode={3}",
				hostName, serviceEndPoint, apiVersion, videoMode);
		}

		public bool Equals(SlaveInfo other)
		{
			if ((object)other == null)
				return false;

			// This compares the raw hostName field rather than HostName, so an empty name and a
			// name equal to the address text are not equal. IPEndPoint equality covers both
			// address and port.
			if (advertisingId.Equals(other.advertisingId) && hostName == other.hostName
				&& serviceEndPoint.Equals(other.serviceEndPoint) && apiVersion.Equals(other.apiVersion))
			{
				return videoMode == other.videoMode;
			}
			return false;
		}

		public override bool Equals(object obj)
		{
			return Equals(obj as SlaveInfo);
		}

		public override int GetHashCode()
		{
			return advertisingId.GetHashCode() ^ (hostName ?? string.Empty).GetHashCode()
				^ serviceEndPoint.GetHashCode() ^ apiVersion.GetHashCode() ^ videoMode.GetHashCode();
		}

		public static bool operator ==(SlaveInfo left, SlaveInfo right)
		{
			if ((object)left == null)
				return (object)right == null;
			return left.Equals(right);
		}

		public static bool operator !=(SlaveInfo left, SlaveInfo right)
		{
			return !(left == right);
		}
	}
}
