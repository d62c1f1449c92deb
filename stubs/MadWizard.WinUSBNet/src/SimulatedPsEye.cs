// Stand-in file of the WinUSBNet library: the camera behind USBDevice is simulated, no real device is used.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace MadWizard.WinUSBNet
{
    /// <summary>
    /// One simulated PS Eye (OV534 bridge, OV772x sensor). It answers the bridge's vendor control
    /// transfers, sensor registers included (reached through the bridge's SCCB registers), and while
    /// streaming is on it sends frames of a moving colour pattern on the bulk-in pipe at 60 fps, in
    /// 2048-byte packets with a 12-byte UVC header. The sensor's COM7 register picks the frame: VGA raw
    /// Bayer (1 byte a pixel) or QVGA YUYV (2 bytes a pixel). It ignores the frame-rate registers.
    /// </summary>
    internal sealed class SimulatedPsEye
    {
        public static readonly Guid InterfaceGuid = new Guid("4cff9941-d72f-4951-9291-03d8fc97fe30");
        public static readonly USBDeviceInfo Info = new USBDeviceInfo(
            @"\\?\usb#vid_1415&pid_2000#simulated#{4cff9941-d72f-4951-9291-03d8fc97fe30}", @"USB\VID_1415&PID_2000\SIMULATED");
        public static readonly SimulatedPsEye Instance = new SimulatedPsEye();
        public const byte BulkInAddress = 0x81;

        const int PacketSize = 2048;
        const int HeaderSize = 12;
        const int FramesPerSecond = 60;
        // Frames are stamped by a 30 MHz device clock.
        const uint ClockTicksPerFrame = 30000000 / FramesPerSecond;

        const byte SccbSubAddress = 0xf2;
        const byte SccbWrite = 0xf3;
        const byte SccbRead = 0xf4;
        const byte SccbOperation = 0xf5;
        const byte SccbOperationWrite = 0x37;
        const byte SccbOperationRead = 0xf9;
        const byte StreamingRegister = 0xe0;
        // COM7: bit 6 QVGA, bit 0 raw Bayer.
        const byte SensorCom7 = 0x12;

        const byte FlagFid = 0x01;
        const byte FlagEof = 0x02;
        const byte FlagPts = 0x04;

        readonly object sync = new object();
        readonly byte[] bridge = new byte[256];
        readonly byte[] sensor = new byte[256];
        bool streaming;
        Stopwatch clock;
        long frameIndex;
        byte[] frame;
        int frameOffset;
        uint timestamp;
        byte fid;

        public byte ReadBridge(byte register)
        {
            lock (sync)
            {
                return bridge[register];
            }
        }

        public void WriteBridge(byte register, byte value)
        {
            lock (sync)
            {
                bridge[register] = value;
                if (register == SccbOperation && value == SccbOperationWrite)
                {
                    sensor[bridge[SccbSubAddress]] = bridge[SccbWrite];
                }
                else if (register == SccbOperation && value == SccbOperationRead)
                {
                    bridge[SccbRead] = sensor[bridge[SccbSubAddress]];
                }
                else if (register == StreamingRegister)
                {
                    bool on = value == 0;
                    if (on && !streaming)
                    {
                        clock = Stopwatch.StartNew();
                        frameIndex = 0;
                        frame = null;
                    }
                    streaming = on;
                    Monitor.PulseAll(sync);
                }
            }
        }

        public void Wake()
        {
            lock (sync)
            {
                Monitor.PulseAll(sync);
            }
        }

        /// <summary>
        /// Waits while streaming is off, then sends the rest of the current frame or, once it is due,
        /// the next one, in whole packets; the last (short) packet of a frame ends the transfer.
        /// </summary>
        public int ReadBulk(USBDevice owner, byte[] buffer, int offset, int count)
        {
            lock (sync)
            {
                while (frame == null)
                {
                    if (owner.IsDisposed)
                    {
                        throw new IOException("The device handle has been closed.");
                    }
                    if (!streaming)
                    {
                        Monitor.Wait(sync);
                        continue;
                    }
                    var wait = TimeSpan.FromTicks(frameIndex * TimeSpan.TicksPerSecond / FramesPerSecond) - clock.Elapsed;
                    if (wait > TimeSpan.Zero)
                    {
                        Monitor.Wait(sync, wait);
                        continue;
                    }
                    NextFrame();
                }

                int written = 0;
                while (frame != null)
                {
                    int payload = Math.Min(PacketSize - HeaderSize, frame.Length - frameOffset);
                    if (count - written < HeaderSize + payload)
                    {
                        break;
                    }
                    bool last = frameOffset + payload == frame.Length;
                    int at = offset + written;
                    Array.Clear(buffer, at, HeaderSize);
                    buffer[at] = HeaderSize;
                    buffer[at + 1] = (byte)(FlagPts | fid | (last ? FlagEof : 0));
                    buffer[at + 2] = (byte)timestamp;
                    buffer[at + 3] = (byte)(timestamp >> 8);
                    buffer[at + 4] = (byte)(timestamp >> 16);
                    buffer[at + 5] = (byte)(timestamp >> 24);
                    Buffer.BlockCopy(frame, frameOffset, buffer, at + HeaderSize, payload);
                    frameOffset += payload;
                    written += HeaderSize + payload;
                    if (last)
                    {
                        frame = null;
                    }
                }
                return written;
            }
        }

        /// <summary>
        /// Bars that move to the right by 4 pixels a frame, with a vertical gradient.
        /// </summary>
        void NextFrame()
        {
            bool qvga = (sensor[SensorCom7] & 0x40) != 0;
            bool bayer = (sensor[SensorCom7] & 0x01) != 0;
            int width = qvga ? 320 : 640;
            int height = qvga ? 240 : 480;
            frame = new byte[width * height * (bayer ? 1 : 2)];
            int shift = (int)(frameIndex * 4);
            for (int y = 0; y < height; ++y)
            {
                byte vertical = (byte)(y * 255 / height);
                for (int x = 0; x < width; ++x)
                {
                    byte horizontal = (byte)(x + shift);
                    if (bayer)
                    {
                        // G R / B G sites
                        bool green = ((x ^ y) & 1) == 0;
                        frame[y * width + x] = green ? vertical : (y & 1) == 0 ? horizontal : (byte)~horizontal;
                    }
                    else
                    {
                        // Y U Y V
                        frame[(y * width + x) * 2] = horizontal;
                        frame[(y * width + x) * 2 + 1] = (x & 1) == 0 ? vertical : (byte)~vertical;
                    }
                }
            }
            frameOffset = 0;
            timestamp = (uint)(1 + frameIndex * ClockTicksPerFrame);
            fid = (byte)(frameIndex & FlagFid);
            ++frameIndex;
        }
    }
}
