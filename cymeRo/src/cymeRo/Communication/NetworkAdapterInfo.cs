/*
 * Lists the machine's running, non-loopback network adapters as immutable value objects, one per
 * IPv4 unicast address. The All property queries the system interfaces, pairs each adapter with
 * each of its unicast addresses, keeps only InterNetwork addresses, and builds entries through the
 * private constructor, sorted by name. Equality and hashing cover all three fields, so entries
 * compare and deduplicate by value.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Linq;

namespace cymeRo.Communication
{
    internal sealed class NetworkAdapterInfo : IEquatable<NetworkAdapterInfo>
    {
        readonly string id;
        readonly IPAddress ipAddress;
        readonly string description;

        /// <summary>
        /// Private, so within this class only the All property creates instances.
        /// </summary>
        NetworkAdapterInfo(string id, IPAddress ipAddress, string description)
        {
            this.id = id;
            this.ipAddress = ipAddress;
            this.description = description;
        }

        public string Id
        {
            get { return this.id; }
        }

        public IPAddress IPAddress
        {
            get { return ipAddress; }
        }

        public string Description
        {
            get { return this.description; }
        }

        public override string ToString()
        {
            return String.Format("{0}, {1} ({2})", this.Description, this.IPAddress, this.Id);
        }   

        #region Equality members

        /// <summary>
        /// A null argument gives false; otherwise all three fields must match, with Id and
        /// Description compared as string values and the address compared through IPAddress.Equals.
        /// </summary>
        public bool Equals(NetworkAdapterInfo other)
        {
            if ((object)other == null)
            {
                return false;
            }

            return (this.Id == other.Id) && this.IPAddress.Equals(other.IPAddress) &&
                   (this.Description == other.Description);
        }

        public override bool Equals(object obj)
        {
            return this.Equals(obj as NetworkAdapterInfo);
        }
        
        public override int GetHashCode()
        {
            // XOR of the three field hashes; a null Description hashes as an empty string.
            return this.Id.GetHashCode() ^ 
                IPAddress.GetHashCode() ^ 
                (this.Description ?? string.Empty).GetHashCode();
        }

        /// <summary>
        /// The object casts keep these null checks from calling this operator again: two nulls are
        /// equal, and null against a non-null instance is not.
        /// </summary>
        public static bool operator ==(NetworkAdapterInfo left, NetworkAdapterInfo right)
        {
            if ((object)left != null)
            {
                return left.Equals(right);
            }

            return (object)right == null;
        }

        public static bool operator !=(NetworkAdapterInfo left, NetworkAdapterInfo right)
        {
            return !(left == right);
        }

        #endregion

        public static NetworkAdapterInfo[] All
        {
            get
            {
                // Re-queries the system on each read. For example, a running adapter with one IPv4
                // and one IPv6 address yields one entry, and an adapter with two IPv4 addresses
                // yields two entries that share the same Id.
                return NetworkInterface.GetAllNetworkInterfaces()
                    .Where(a => a.OperationalStatus == OperationalStatus.Up && 
                        a.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .SelectMany(
                        a => a.GetIPProperties().UnicastAddresses, 
                        (a, c) => new { Item = a, IpAddress = c })
                        .Select(a => new{
                            a.Item, 
                            IpAddress = a.IpAddress.Address})
                        .Where(a => a.IpAddress.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                        .Select(a => new NetworkAdapterInfo(a.Item.Id, a.IpAddress, a.Item.Name))
                        .OrderBy(a => a.Description)
                        .ToArray();
            }
        }
    }
}
