/*
 * Lists the machine's active IPv4 network adapters and gives each entry value equality over its
 * id, address and name. All keeps every interface that is up and not loopback, pairs it with each
 * of its unicast IPv4 addresses, and sorts the results by name. Equality and hashing agree, so
 * entries can be compared or kept in hash-based sets.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;

namespace cymeRo.Communication.Realtime
{
	internal sealed class NetworkAdapterInfo : IEquatable<NetworkAdapterInfo>
	{
		private readonly string id;
		private readonly IPAddress ipAddress;
		private readonly string description;

		private NetworkAdapterInfo(string id, IPAddress ipAddress, string description)
		{
			this.id = id;
			this.ipAddress = ipAddress;
			this.description = description;
		}

		public string Id { get { return id; } }
		public IPAddress IPAddress { get { return ipAddress; } }
		public string Description { get { return description; } }

		public override string ToString()
		{
			return string.Format("{0} {1} {2}", Description, IPAddress, Id);
		}

		public bool Equals(NetworkAdapterInfo other)
		{
			// Casting to object forces a reference null check, because the overloaded == would
			// call back into Equals here.
			if ((object)other == null)
				return false;
			if (Id == other.Id && IPAddress.Equals(other.IPAddress) && Description == other.Description)
				return true;
			return false;
		}

		public override bool Equals(object obj)
		{
			return Equals(obj as NetworkAdapterInfo);
		}

		public override int GetHashCode()
		{
			// The hash XORs the same three fields that Equals compares, so equal objects get equal
			// hashes; a null description hashes as the empty string.
			return Id.GetHashCode() ^ IPAddress.GetHashCode() ^ (Description ?? string.Empty).GetHashCode();
		}

		public static bool operator ==(NetworkAdapterInfo left, NetworkAdapterInfo right)
		{
			if ((object)left == null)
				return (object)right == null;
			return left.Equals(right);
		}

		public static bool operator !=(NetworkAdapterInfo left, NetworkAdapterInfo right)
		{
			return !(left == right);
		}

		public static NetworkAdapterInfo[] All
		{
			get
			{
				return NetworkInterface.GetAllNetworkInterfaces()
					.Where(nic => nic.OperationalStatus == OperationalStatus.Up &&
						nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
					.SelectMany(nic => nic.GetIPProperties().UnicastAddresses, (nic, address) => new { nic, address })
					.Select(a => new { a.nic, a.address.Address })
					.Where(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
					.Select(a => new NetworkAdapterInfo(a.nic.Id, a.Address, a.nic.Name))
					.OrderBy(a => a.Description)
					.ToArray();
			}
		}
	}
}
