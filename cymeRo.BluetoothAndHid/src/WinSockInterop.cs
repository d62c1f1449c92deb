using System;
using System.Runtime.InteropServices;

namespace cymeRo.BluetoothAndHid
{
    internal static class WinSockInterop
    {
        /// <summary>
        /// SOCKADDR_BTH: family, BTH_ADDR, service class and port, packed to 30 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct BluetoothSocketAddress
        {
            public ushort AddressFamily;
            public ulong Address;
            public Guid ServiceClassId;
            public uint Port;
        }
    }
}
