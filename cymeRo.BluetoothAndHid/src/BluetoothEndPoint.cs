/*
 * Represents a Bluetooth socket end point, made of a device address plus either a service Guid or
 * a port, and converts it to and from the raw SocketAddress that sockets use. Serialize writes the
 * fields as eight address bytes, then sixteen Guid bytes, then four port bytes, and the private
 * constructor used by Create reads them back at the same offsets, so the two must change together.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace cymeRo.BluetoothAndHid
{
    public class BluetoothEndPoint : EndPoint
    {
        public BluetoothEndPoint(BluetoothAddress address, int port)
        {
            this.Address = address;
            // A port-based end point keeps Service as Guid.Empty, and Serialize writes those empty
            // Guid bytes.
            this.Service = Guid.Empty;
            this.Port = port;
        }

        public BluetoothEndPoint(BluetoothAddress address, Guid service)
        {
            this.Address = address;
            this.Service = service;
            this.Port = 0;
        }

        private BluetoothEndPoint(SocketAddress socketAddress)
        {
            // Copies every byte of the address into an array; offsets 2, 10 and 26 follow from 2 +
            // 8 address bytes = 10 and 10 + 16 Guid bytes = 26.
            var bytes = Enumerable.Range(0, socketAddress.Size).Select(i => socketAddress[i]).ToArray();
            this.Address = new BluetoothAddress(bytes, 2); 
            this.Service = new Guid(bytes.Skip(10).Take(16).ToArray());
            this.Port = BitConverter.ToInt32(bytes, 26);
        }

        public BluetoothAddress Address { get; private set; }

        public Guid Service { get; private set; }

        public int Port { get; private set; }

        public override AddressFamily AddressFamily
        {
            get { return (AddressFamily)32;}
        }

        public ProtocolType ProtocolType
        {
            get { return ProtocolType.Ggp; }
        }

        public override SocketAddress Serialize()
        {
            SocketAddress address = CreateCompatibleSocketAddress();

            // Bytes 0 and 1 hold the family that the SocketAddress constructor writes, so the
            // fields start at 2.
            int offset = 2;
            foreach (var @byte in this.Address.ToEightBytes())
            {
                address[offset++] = @byte;
            }
            foreach (var @byte in this.Service.ToByteArray())
            {
                address[offset++] = @byte;
            }
            foreach (var @byte in BitConverter.GetBytes(Port))
            {
                address[offset++] = @byte;
            }
            return address;
        }

        public override EndPoint Create(SocketAddress socketAddress)
        {
            return new BluetoothEndPoint(socketAddress);
        }

        private static SocketAddress CreateCompatibleSocketAddress()
        {
            return new SocketAddress((AddressFamily)32, Marshal.SizeOf(typeof(WinSockInterop.BluetoothSocketAddress)));
        }
    }
}
