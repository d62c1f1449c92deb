using System;

namespace cymeRo.BluetoothAndHid
{
    /// <summary>
    /// A 48-bit Bluetooth device address, kept as the BTH_ADDR number Windows uses. Equal
    /// addresses compare equal, so lists of addresses can be searched with Contains.
    /// </summary>
    public struct BluetoothAddress : IEquatable<BluetoothAddress>
    {
        private readonly ulong value;

        public BluetoothAddress(ulong value)
        {
            this.value = value;
        }

        /// <summary>
        /// Reads the eight bytes ToEightBytes writes (BTH_ADDR, machine byte order) from data at offset.
        /// </summary>
        public BluetoothAddress(byte[] data, int offset)
        {
            this.value = BitConverter.ToUInt64(data, offset);
        }

        public byte[] ToEightBytes()
        {
            return BitConverter.GetBytes(this.value);
        }

        public bool Equals(BluetoothAddress other)
        {
            return this.value == other.value;
        }

        public override bool Equals(object obj)
        {
            return obj is BluetoothAddress && Equals((BluetoothAddress)obj);
        }

        public override int GetHashCode()
        {
            return this.value.GetHashCode();
        }

        /// <summary>
        /// The usual form, most significant byte first: 00:1F:32:AB:CD:EF.
        /// </summary>
        public override string ToString()
        {
            var b = BitConverter.GetBytes(this.value);
            return String.Format("{0:X2}:{1:X2}:{2:X2}:{3:X2}:{4:X2}:{5:X2}", b[5], b[4], b[3], b[2], b[1], b[0]);
        }
    }
}
