/*
 * Data contract that describes one advertised recorder: its advertising id, host name, service
 * endpoint, version and video mode. These are set once in the constructor and serialized through
 * private readonly fields. Equality compares all five fields, and GetHashCode combines their
 * hashes with XOR, so equal instances hash alike and SlaveInfo can serve as a dictionary key or
 * set member.
 */
using System;
using System.Net;
using System.Runtime.Serialization;

namespace cymeRo.Communication
{
	[DataContract]
	internal class SlaveInfo : IEquatable<SlaveInfo>
	{
		public SlaveInfo(Guid advertisingId, String hostName, IPEndPoint serviceEndPoint, 
			Version recorderVersion, Base.VideoSource.VideoMode videoMode)
		{
			this.advertisingId = advertisingId;
			this.hostName = hostName;
			this.serviceEndPoint = serviceEndPoint;
			this.recorderVersion = recorderVersion;
			this.videoMode = videoMode;
		}

		public Guid		AdvertisingId
		{
			get { return advertisingId; }
		}
		public String	HostName
		{
			// Falls back to the text of the endpoint address when no host name was given. The
			// result is therefore not empty as long as serviceEndPoint is set.
			get { return String.IsNullOrEmpty(hostName) ? serviceEndPoint.Address.ToString() : hostName; }
		}
		public IPAddress IPAddress
		{
			get { return serviceEndPoint.Address; }
		}
		public IPEndPoint		ServiceEndPoint
		{
			get { return serviceEndPoint; }
		}
		public Version		RecorderVersion
		{
			get { return recorderVersion; }
		}
		public Base.VideoSource.VideoMode VideoMode
		{
			get { return videoMode; }
		}

		[DataMember]
		private readonly Guid				advertisingId;
		[DataMember]
		private readonly String				hostName;
		[DataMember]
		private readonly IPEndPoint			serviceEndPoint;
		[DataMember]
		private readonly Version			recorderVersion;
		[DataMember]
		private readonly Base.VideoSource.VideoMode	videoMode;

		public override String ToString()
		{
			// Uses the raw hostName field rather than HostName, so an empty name prints as blank
			// instead of as the address.
			return String.Format("{0} [{1}] v{2} {3}", hostName, serviceEndPoint, recorderVersion, videoMode);
		}

		public Boolean Equals(SlaveInfo other)
		{
			// The cast to Object keeps the overloaded == from being called, since that operator
			// calls Equals and would recurse. hostName is compared with string ==, so two null
			// names count as equal.
			return (Object)other != null &&
				advertisingId.Equals(other.advertisingId) &&
				hostName == other.hostName &&
				serviceEndPoint.Equals(other.serviceEndPoint) &&
				recorderVersion.Equals(other.recorderVersion) &&
				videoMode == other.videoMode;
		}
		public override Boolean Equals(Object obj)
		{
			return Equals(obj as SlaveInfo);
		}
		public override Int32 GetHashCode()
		{
			// A null hostName is swapped for an empty string before hashing. videoMode is cast to
			// Object before its hash is taken.
			return	advertisingId.GetHashCode() ^
					(hostName ?? String.Empty).GetHashCode() ^
					serviceEndPoint.GetHashCode() ^
					recorderVersion.GetHashCode() ^
					((Object)videoMode).GetHashCode();
		}
		public static bool operator ==(SlaveInfo left, SlaveInfo right)
		{
			// Two nulls count as equal, and a null left with a non-null right counts as unequal.
			// In every other case Equals decides.
			return (Object)left != null ? left.Equals(right) : (Object)right == null;
		}
		public static bool operator !=(SlaveInfo left, SlaveInfo right)
		{
			return !(left == right);
		}
	}
}
