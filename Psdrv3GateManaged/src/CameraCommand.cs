using System;
using System.Runtime.InteropServices;
using System.Threading;
using Psdrv3GateManaged.Protocol;

namespace Psdrv3GateManaged
{
    /// <summary>
    /// Commands of the camera's host protocol, sent as vendor control transfers: a header ("GM" magic,
    /// length in 16-bit words, opcode, tag) and 16-bit arguments out; the reply comes back with the "RB"
    /// magic, the same opcode and tag, a 16-bit status and the data.
    /// </summary>
    public static class CameraCommand
    {
        private const ushort HostMagic = 0x4d47;
        private const ushort DeviceMagic = 0x4252;
        private const int HeaderSize = 8;

        private const ushort OpcodeWriteRegister = 3;
        private const ushort OpcodeGetFixedParams = 4;
        private const ushort OpcodeAlgorithmParams = 22;

        private const ushort AlgorithmDepthInfo = 0x00;
        private const ushort AlgorithmRegistration = 0x40;
        private const ushort AlgorithmPadding = 0x41;

        /// <summary>
        /// Offset of the geometry (zero plane) in the fixed parameters, after the status and 23
        /// 32-bit parameters.
        /// </summary>
        private const int ZeroPlaneOffset = 94;

        private static int tag;

        public static void WriteRegister(UsbDevice device, ushort register, ushort value)
        {
            Send(device, OpcodeWriteRegister, register, value);
        }

        public static ZeroPlaneInfo FetchZeroPlaneInfo(UsbDevice device)
        {
            return Read<ZeroPlaneInfo>(Send(device, OpcodeGetFixedParams, 0), ZeroPlaneOffset);
        }

        public static ushort FetchConstShift(UsbDevice device, Resolution resolution, ushort fps)
        {
            return BitConverter.ToUInt16(FetchAlgorithmParams(device, AlgorithmDepthInfo, resolution, fps), 2);
        }

        /// <param name="isKinect">The Kinect is asked with resolution code 0 whatever the resolution,
        /// as libfreenect asks it.</param>
        public static DepthToColorProjectionInfo FetchDepthToColorProjectionInfo(UsbDevice device, Resolution resolution, ushort fps, bool isKinect)
        {
            return Read<DepthToColorProjectionInfo>(FetchAlgorithmParams(device, AlgorithmRegistration, isKinect ? 0 : resolution, fps), 2);
        }

        public static PaddingInfo FetchPaddingInfo(UsbDevice device, Resolution resolution, ushort fps)
        {
            return Read<PaddingInfo>(FetchAlgorithmParams(device, AlgorithmPadding, resolution, fps), 2);
        }

        /// <summary>
        /// Arguments: parameter id, format, resolution, frame rate, offset.
        /// </summary>
        private static byte[] FetchAlgorithmParams(UsbDevice device, ushort parameterId, Resolution resolution, ushort fps)
        {
            return Send(device, OpcodeAlgorithmParams, parameterId, 0, (ushort)resolution, fps, 0);
        }

        /// <returns>The reply's data, starting with its status word.</returns>
        private static byte[] Send(UsbDevice device, ushort opcode, params ushort[] arguments)
        {
            ushort commandTag = (ushort)Interlocked.Increment(ref tag);
            var request = new byte[HeaderSize + 2 * arguments.Length];
            ushort[] header = { HostMagic, (ushort)arguments.Length, opcode, commandTag };
            Buffer.BlockCopy(header, 0, request, 0, HeaderSize);
            Buffer.BlockCopy(arguments, 0, request, HeaderSize, 2 * arguments.Length);
            device.SendControlMsg(0, 0, request);

            // The device answers with no data until the reply is ready.
            var reply = new byte[0x200];
            int length;
            do
                length = device.ReceiveControlMsg(0, 0, reply);
            while (length == 0);

            if (length < HeaderSize || BitConverter.ToUInt16(reply, 0) != DeviceMagic || BitConverter.ToUInt16(reply, 4) != opcode || BitConverter.ToUInt16(reply, 6) != commandTag)
                throw new InvalidOperationException(string.Format("Bad reply to camera command {0}.", opcode));

            var data = new byte[length - HeaderSize];
            Buffer.BlockCopy(reply, HeaderSize, data, 0, data.Length);
            return data;
        }

        private static T Read<T>(byte[] data, int offset) where T : struct
        {
            if (data.Length < offset + Marshal.SizeOf(typeof(T)))
                throw new InvalidOperationException(string.Format("Short reply: {0} bytes, {1} expected.", data.Length, offset + Marshal.SizeOf(typeof(T))));

            GCHandle pinned = GCHandle.Alloc(data, GCHandleType.Pinned);
            try
            {
                return (T)Marshal.PtrToStructure(pinned.AddrOfPinnedObject() + offset, typeof(T));
            }
            finally
            {
                pinned.Free();
            }
        }
    }
}
