/*
 * Wraps a Bluetooth service Guid with an optional display name, taking the name from the AllKnown
 * table when the Guid matches one of its entries. Equality, hashing and the == and != operators
 * compare only the Guid, so two values with the same Guid but different names are equal. A value
 * can also be compared directly with a Guid or converted to one implicitly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace cymeRo.BluetoothAndHid
{
    public struct BluetoothService
        : IEquatable<BluetoothService>, IEquatable<Guid>
    {
        /// <summary>
        /// Use to refer to no profile/service.
        /// </summary>
        public static readonly BluetoothService None;

        /// <summary>
        /// Human Interface Device service / profile.
        /// </summary>
        public static readonly BluetoothService HumanInterfaceDevice
            = new BluetoothService(new Guid(0x1124, 0, 0x1000, 0x80, 0, 0x00, 0x80, 0x5F, 0x9B, 0x34, 0xFB),
                "Human Interface Device");

        /// <summary>
        /// All the knon Bluetooth services.
        /// </summary>
        public static readonly IList<BluetoothService> AllKnown
            = Array.AsReadOnly(new BluetoothService[] {
                HumanInterfaceDevice,
            });

        public readonly Guid Guid;

        public readonly string Name;

        /// <summary>
        /// Builds the named known entries such as HumanInterfaceDevice, setting the name directly
        /// without a lookup.
        /// </summary>
        BluetoothService(Guid guid, string name)
        {
            this.Guid = guid;
            this.Name = name;
        }

        public BluetoothService(Guid guid)
        {
            this.Guid = guid;
            // If no known entry matches, FirstOrDefault returns default(BluetoothService), whose
            // Name is null, so ToString falls back to the Guid text.
            this.Name = AllKnown.FirstOrDefault(bs => bs == guid).Name;
        }

        internal readonly static int SIZE_OF_GUID = Marshal.SizeOf(typeof(Guid));

         internal BluetoothService(byte[] data, int offset)
        {
            // Reads SIZE_OF_GUID bytes, which is 16 for a Guid, starting at offset; Array.Copy
            // throws if data is shorter than offset plus that size.
            byte[] guidBytes = new byte[SIZE_OF_GUID];
            Array.Copy(data, offset, guidBytes, 0, SIZE_OF_GUID);
            var guid = new Guid(guidBytes);
            this.Guid = guid;
            this.Name = AllKnown.FirstOrDefault(bs => bs == guid).Name;
        }

        public override string ToString()
        {
            // None and unrecognised services have a null Name, so the Guid string is shown for
            // them instead.
            if (!String.IsNullOrEmpty(this.Name)
                )
                return this.Name;
            else
                return this.Guid.ToString();
        }

        public override int GetHashCode()
        {
            // Hashes only the Guid so that values the equality operators treat as equal, whatever
            // their Name, also share a hash code.
            return this.Guid.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            return obj is BluetoothService
                && (BluetoothService) obj == this;
        }

        public bool Equals(BluetoothService bs)
        {
            return this == bs;
        }


        public bool Equals(Guid guid)
        {
            return this == guid;
        }

        public static bool operator ==(BluetoothService left, BluetoothService right)
        {
            return left.Guid == right.Guid;
        }

        public static bool operator ==(BluetoothService left, Guid right)
        {
            return left.Guid == right;
        }

        public static bool operator !=(BluetoothService left, BluetoothService right)
        {
            return left.Guid != right.Guid;
        }

        public static bool operator !=(BluetoothService left, Guid right)
        {
            return left.Guid != right;
        }

        public static implicit operator Guid(BluetoothService bs)
        {
            return bs.Guid;
        }
    }
}
