/*
 * Receives a video stream over bulk USB with two overlapped reads kept in flight. Each completed
 * transfer is cut into payloads of up to 2048 bytes, each starting with a 12-byte header, and the
 * payload data is assembled into a back buffer. Start issues both reads. Every completion runs
 * OnDataReceived, which scans its buffer under syncRoot and, while isRunning is set, reissues the
 * read on the same buffer and overlapped pair. A change of PTS or FID starts a frame and the EOF
 * flag ends one; only a frame ending with exactly frameSize bytes is swapped into FrameData,
 * though NewFrameReady is raised for every ended frame.
 */
using System;
using System.Threading;
using System.Runtime.InteropServices;

namespace PlayStationEye
{
    class UVCPacketScanner : cymeRo.DisposableObject
    {
        /// <summary>
        /// Role of a payload passed to gspca_frame_add; the stored role of the previous payload
        /// decides whether a new PTS/FID must first close an unfinished frame.
        /// </summary>
        private enum PacketType { INTER_PACKET, FIRST_PACKET, LAST_PACKET, DISCARD_PACKET };

        /// <summary>
        /// Starting as LAST_PACKET means the first frame header seen does not emit an end for a
        /// frame that never began.
        /// </summary>
        private PacketType gspca_dev_last_packet_type = PacketType.LAST_PACKET;

        //Good frame
        private UInt32 sd_last_pts;
        /// <summary>
        /// PTS and FID of the frame being assembled; a payload whose pair differs from these begins
        /// a new frame.
        /// </summary>
        private UInt16 sd_last_fid;

        /// <summary>
        /// Bits tested in the second header byte, which Scan treats as the flags.
        /// </summary>
        private const byte UVC_STREAM_ERR = (1 << 6);	/* bError */
        private const byte UVC_STREAM_PTS = (1 << 2);	/* PTS */
        private const byte UVC_STREAM_EOF = (1 << 1);	/* EOF */
        private const byte UVC_STREAM_FID = (1 << 0);	/* FID */

        /// <summary>
        /// Scan steps through a transfer in strides of this size, and a header length other than 12
        /// gets the payload discarded.
        /// </summary>
        private const int PAYLOAD_SIZE = 2048;
        private const int PAYLOAD_HEADER_SIZE = 12;

        /// <summary>
        /// Set once from frameSize and used as the size of both native buffers and as the length of
        /// every read.
        /// </summary>
        private readonly int BULK_TRANSFER_SIZE;

        /// <summary>
        /// Returns whichever array was last swapped in; after the next good frame that array
        /// becomes the write target again, so a caller must copy the bytes before then if they have
        /// to stay unchanged.
        /// </summary>
        public Byte[] FrameData
        {
            get
            {
                return lastCompleteFrameData;
            }
        }

        /// <summary>
        /// Write offset into currentFrameData; set to 0 by a FIRST_PACKET and after every
        /// LAST_PACKET.
        /// </summary>
        private int currentFrameDataIndex;

        /// <summary>
        /// Held for the whole of Scan so the completions of the two reads cannot interleave their
        /// parsing, buffer writes and swaps.
        /// </summary>
        private object syncRoot = new object();
        private WinUsb.WinUsbDevice gspca_dev;

        /// <summary>
        /// Each native buffer is tied to its own NativeOverlapped, and OnDataReceived tells which
        /// read finished by comparing the overlapped pointer.
        /// </summary>
        private IntPtr bulkBuffer0;
        private IntPtr bulkBuffer1;
        private System.Threading.Overlapped overlapped0;
        private IntPtr nativeOverlapped0;
        private System.Threading.Overlapped overlapped1;
        private IntPtr nativeOverlapped1;
        /// <summary>
        /// Checked after each scan to decide whether to reissue; clearing it lets reads already in
        /// flight finish without being replaced.
        /// </summary>
        private bool isRunning;
        /// <summary>
        /// Raised before each read is issued and lowered once per finished read in ReadFinished,
        /// both under pendingLock; ReleaseUnmanagedResources waits for it to reach 0.
        /// </summary>
        private int pendingReads;
        private readonly object pendingLock = new object();

        private readonly int frameSize;

        private Byte[] frameData0;
        private GCHandle frameDataHandle0;
        private Byte[] frameData1;
        private GCHandle frameDataHandle1;

        /// <summary>
        /// currentFrameData is the back buffer being filled and lastCompleteFrameData holds the
        /// last full frame; gspca_frame_add exchanges them.
        /// </summary>
        private Byte[] currentFrameData;
        private Byte[] lastCompleteFrameData;

        public event EventHandler NewFrameReady;

        /// <summary>
        /// Holds the exception that ended scanning in OnDataReceived; Stop has already been called
        /// by then.
        /// </summary>
        public Exception LastError = null;

        /// <summary>
        /// Doubles, so DroppedFramesRatio divides without a cast; framesProcessed counts every
        /// ended frame and framesDropped those whose length was not frameSize.
        /// </summary>
        private double framesProcessed = 0;
        private double framesDropped = 0;
        private double payloadErrors = 0;

        public int DroppedFramesCount
        {
            get
            {
                return (int)framesDropped;
            }
        }

        /// <summary>
        /// For example, 3 dropped out of 120 ended frames gives 0.025; before any frame ends it
        /// returns 0 instead of dividing by zero.
        /// </summary>
        public double DroppedFramesRatio
        {
            get
            {
                if (framesProcessed != 0d)
                    return framesDropped / framesProcessed;
                else
                    return 0d;
            }
        }

        /// <summary>
        /// Allocates both native read buffers and packs an Overlapped for each, with OnDataReceived
        /// as its completion callback; nothing is read until Start.
        /// </summary>
        public unsafe UVCPacketScanner(WinUsb.WinUsbDevice device, int frameSize)
        {
            this.frameSize = frameSize;
            this.gspca_dev = device;

            BULK_TRANSFER_SIZE = GetBulkTransferSize(frameSize);

            // 2 buffers for receiving bulk with asynchronous
            bulkBuffer0 = Marshal.AllocHGlobal(BULK_TRANSFER_SIZE);
            bulkBuffer1 = Marshal.AllocHGlobal(BULK_TRANSFER_SIZE);
            overlapped0 = new System.Threading.Overlapped();
            // The pointer returned by Pack is reused for every reissued read and released only by
            // Overlapped.Free during disposal.
            nativeOverlapped0 = new IntPtr(overlapped0.Pack(OnDataReceived, bulkBuffer0));
            overlapped1 = new System.Threading.Overlapped();
            nativeOverlapped1 = new IntPtr(overlapped1.Pack(OnDataReceived, bulkBuffer1));

            // 2 buffer for processing bulk
            frameData0 = new Byte[frameSize];
            frameDataHandle0 = GCHandle.Alloc(this.FrameData, GCHandleType.Pinned);
            frameData1 = new Byte[frameSize];
            frameDataHandle1 = GCHandle.Alloc(this.FrameData, GCHandleType.Pinned);

            currentFrameData = frameData0;
            lastCompleteFrameData = frameData1;
        }

        /// <summary>
        /// isRunning is set before the reads are issued because a read that completes at once calls
        /// OnDataReceived, which reissues only while the flag is true. With two reads outstanding,
        /// one buffer can be filled while the other is scanned.
        /// </summary>
        public void Start()
        {
            isRunning = true;
            StartBulkTransfer(bulkBuffer0, nativeOverlapped0);
            StartBulkTransfer(bulkBuffer1, nativeOverlapped1);
        }

        /// <summary>
        /// Cancels nothing: each outstanding read still completes and is scanned, then is not
        /// reissued.
        /// </summary>
        public void Stop()
        {
            isRunning = false;
        }

        /// <summary>
        /// The counter is raised before the read is issued so that a completion arriving during the
        /// call cannot lower it below zero. On immediate success the completion handler runs on
        /// this thread and calls ReadFinished itself.
        /// </summary>
        private unsafe void StartBulkTransfer(IntPtr buffer, IntPtr overlapped)
        {
            int expectedLen = BULK_TRANSFER_SIZE;
            UInt32 readLength = 0;
            lock (pendingLock)
                pendingReads++;
            bool success = gspca_dev.ReadViaBulkTransfer(gspca_dev.myDevInfo.bulkInPipe, (uint)expectedLen, buffer, ref readLength, overlapped);

            // In MSDN ReadFile, returned -false- with -ERROR_IO_PENDING- as expected
            if (success == true)
            {
                // Already finished! simulate call back by calling it directly
                // Should be called directly from here to avoid running unknown call back 
                // during the start up phase (currentFrameDataIndex != 0 error)
                OnDataReceived(0, readLength, (System.Threading.NativeOverlapped*)overlapped.ToPointer());
            }
            else
            {
                int lastError = Marshal.GetLastWin32Error();
                if (lastError != 997) // This is an expected -Read is pending- code, not an error
                {
                    // No completion will arrive for a read that failed to start, so the count is
                    // lowered here before throwing.
                    ReadFinished();
                    // Inside a completion this reaches OnDataReceived's catch, which stores it in
                    // LastError and stops; from Start it reaches the caller.
                    Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
                }
            }

            // the caller can wait for completion by calling GetOverlappedResult,
            // or the alertable thread method or get notified through an event with OVERLAPPED structure

        }

        /// <summary>
        /// Finds the buffer of the finished read, scans the numBytes it received, reissues the read
        /// while running, and finally marks this read finished. Any exception from scanning or
        /// reissuing is kept in LastError and stops the scanner.
        /// </summary>
        private unsafe void OnDataReceived(uint errorCode, uint numBytes, System.Threading.NativeOverlapped* pOVERLAP)
        {
            try
            {
                IntPtr buffer;
                IntPtr overlapped;
                // Any pointer other than nativeOverlapped0 is taken to be buffer 1.
                if ((void*)pOVERLAP == ((IntPtr)nativeOverlapped0).ToPointer())
                {
                    buffer = bulkBuffer0;
                    overlapped = nativeOverlapped0;
                }
                else
                {
                    buffer = bulkBuffer1;
                    overlapped = nativeOverlapped1;
                }

                Scan(buffer, (int)numBytes);

                if (this.isRunning) StartBulkTransfer(buffer, overlapped);
            }
            catch (Exception ex)
            {
                this.LastError = ex;
                // Scan exception occurred, ask to stop!
                Stop();
            }
            finally
            {
                // Runs on every path, so the count taken in StartBulkTransfer for this read is
                // released exactly once.
                ReadFinished();
            }
        }

        /// <summary>
        /// PulseAll wakes ReleaseUnmanagedResources, which rechecks the count after each finished
        /// read.
        /// </summary>
        private void ReadFinished()
        {
            lock (pendingLock)
            {
                pendingReads--;
                Monitor.PulseAll(pendingLock);
            }
        }

        /// <summary>
        /// Clears the processed and dropped counters so DroppedFramesRatio starts over.
        /// </summary>
        public void ResetFrameIndex()
        {
            framesProcessed = 0L;
            framesDropped = 0L;
        }

        /// <summary>
        /// Room for frameSize bytes split into payloads carrying 2036 data bytes plus a 12-byte
        /// header, and one shorter last payload. For frameSize 5000: 5000 / 2036 = 2 full payloads
        /// taking 4096 bytes, 928 left, so 4096 + 12 + 928 = 5036.
        /// </summary>
        private static int GetBulkTransferSize(int frameSize)
        {
            int packetSize = PAYLOAD_SIZE - PAYLOAD_HEADER_SIZE; // len = 12 Payload structure 
            int totalPackets = frameSize / packetSize;
            int packetsSize = PAYLOAD_SIZE * totalPackets;
            if (totalPackets * packetSize < frameSize)
            {
                // Last short packet 
                int lastPacketSize = frameSize - totalPackets * packetSize;
                packetsSize += PAYLOAD_HEADER_SIZE + lastPacketSize;
            }
            return packetsSize;
        }

        /// <summary>
        /// Walks the transfer payload by payload and gives each to gspca_frame_add with a role. Bad
        /// headers and payloads without PTS are discarded, error payloads are skipped (closing the
        /// frame if EOF is set), a new PTS/FID opens a frame, EOF closes one and anything else is
        /// appended.
        /// </summary>
        private unsafe void Scan(IntPtr packet, int packet_size)
        {
            lock (this.syncRoot)
            {
                byte* packetPointer = (byte*)packet.ToPointer();
                // Passed when a payload carries no usable data; gspca_frame_add skips the copy for
                // a zero pointer.
                byte* nullbuffer = (byte*)IntPtr.Zero.ToPointer();
                int len = packet_size;
                do
                {
                    // A 5036-byte transfer is consumed as 2048, 2048 and 940 bytes.
                    int payloadLen = Math.Min(len, PAYLOAD_SIZE);

                    // Payload Header
                    byte packetHeaderLength = *packetPointer;
                    byte flags = *(packetPointer + 1);
                    // A discarded payload leaves currentFrameDataIndex unchanged, so its bytes are
                    // just missing and the frame ends short and is counted as dropped, unless a
                    // new PTS/FID restarts the buffer first.
                    if (packetHeaderLength != PAYLOAD_HEADER_SIZE || payloadLen < PAYLOAD_HEADER_SIZE)
                    {
                        gspca_frame_add(PacketType.DISCARD_PACKET, nullbuffer, 0);
                        len -= payloadLen;
                        packetPointer += payloadLen;
                        continue;
                    }

                    if ((flags & UVC_STREAM_ERR) != 0)
                    {
                        // PayLoad Error Bit		
                        payloadErrors++;
                        if ((flags & UVC_STREAM_EOF) != 0)
                        {
                            //ERROR IN END OF FRAME
                            sd_last_pts = 0;
                            gspca_frame_add(PacketType.LAST_PACKET, nullbuffer, 0);

                        }
                        // With the last role set to DISCARD, a following new PTS/FID starts a
                        // frame without closing the partial one, so that partial frame is neither
                        // counted nor delivered.
                        gspca_dev_last_packet_type = PacketType.DISCARD_PACKET;
                        len -= payloadLen;
                        packetPointer += payloadLen;

                        continue;
                    }


                    // Without a PTS the payload cannot be tied to a frame, so it is thrown away
                    // like a bad header.
                    if ((flags & UVC_STREAM_PTS) == 0)
                    {
                        gspca_dev_last_packet_type = PacketType.DISCARD_PACKET;

                        gspca_frame_add(PacketType.DISCARD_PACKET, nullbuffer, 0);
                        len -= payloadLen;
                        packetPointer += payloadLen;

                        continue;
                    }

                    //This part is important 
                    //each frames is identified by combination of FID and PTS
                    UInt32 pts = (uint)((*(packetPointer + 5)) << 24 | (*(packetPointer + 4)) << 16 |
                        (*(packetPointer + 3)) << 8 | *(packetPointer + 2));

                    //gspca's fid is u8 fid:1
                    //but here we use it as a readable valued one,NOT a Binary One
                    UInt16 fid = ((*(packetPointer + 1) & UVC_STREAM_FID) != 0) ? (UInt16)1 : (UInt16)0;

                    // PTS is read little-endian from header bytes 2 to 5, so bytes 10 20 30 40
                    // give 0x40302010. A change in either PTS or FID means the payload belongs to
                    // a new frame.
                    if ((pts != sd_last_pts) || (fid != sd_last_fid))
                    {
                        //Video frame reference
                        if (gspca_dev_last_packet_type == PacketType.INTER_PACKET)
                        {
                            //This might caused by recover from error
                            //already obtain header, no end of frame now 
                            gspca_frame_add(PacketType.LAST_PACKET, nullbuffer, 0);


                        }
                        // The new frame's identity is stored before its first data is copied.
                        sd_last_pts = pts;
                        sd_last_fid = fid;
                        gspca_frame_add(PacketType.FIRST_PACKET, packetPointer + PAYLOAD_HEADER_SIZE, payloadLen - PAYLOAD_HEADER_SIZE);
                    }
                    else if ((*(packetPointer + 1) & UVC_STREAM_EOF) != 0)
                    {
                        // Zeroing the PTS makes the next payload start a new frame unless it
                        // carries PTS 0 with the same FID.
                        sd_last_pts = 0;
                        gspca_frame_add(PacketType.LAST_PACKET, packetPointer + PAYLOAD_HEADER_SIZE, payloadLen - PAYLOAD_HEADER_SIZE);

                    }
                    else
                    {
                        //signal inter-frame data 
                        gspca_frame_add(PacketType.INTER_PACKET, packetPointer + PAYLOAD_HEADER_SIZE, payloadLen - PAYLOAD_HEADER_SIZE);

                    }
                    // Every branch advances by the same payloadLen, so the loop ends once the
                    // whole transfer is consumed.
                    len -= payloadLen;
                    packetPointer += payloadLen;
                } while (len > 0);
            }
        }

        /// <summary>
        /// Appends len bytes at currentFrameDataIndex. For LAST_PACKET it then counts the frame,
        /// swaps buffers only when exactly frameSize bytes arrived, raises NewFrameReady and resets
        /// the offset. Data that would run past the end of currentFrameData makes Marshal.Copy
        /// throw, which OnDataReceived turns into LastError and a stop.
        /// </summary>
        private unsafe void gspca_frame_add(PacketType pktType, byte* buf, int len)
        {
            // Start packetType , reset buffer 
            if (pktType == PacketType.FIRST_PACKET)
                currentFrameDataIndex = 0;

            IntPtr packet = new IntPtr(buf);
            if ((packet != IntPtr.Zero) && (len > 0))
            {
                Marshal.Copy(packet, currentFrameData, currentFrameDataIndex, len);
                currentFrameDataIndex += len;
            }

            // Completed frame
            if (pktType == PacketType.LAST_PACKET)
            {
                framesProcessed++;

                // A frame even one byte short or long is not delivered, and the previous frame
                // stays in FrameData.
                if (currentFrameDataIndex == frameSize)
                {
                    // Swap front buffer with back
                    byte[] newData = lastCompleteFrameData;
                    lastCompleteFrameData = currentFrameData;
                    currentFrameData = newData;
                }
                else
                    framesDropped++;

                // Raised for dropped frames too, and while syncRoot is held, so a slow handler
                // delays scanning of the other buffer. Handlers get null event args.
                if (NewFrameReady != null)
                    NewFrameReady(this, null);
                currentFrameDataIndex = 0;
            }
            gspca_dev_last_packet_type = pktType;
        }

        /// <summary>
        /// Stops first, then blocks until every outstanding read has finished, because a read in
        /// flight still writes into the native buffers and uses the NativeOverlapped structures
        /// freed below.
        /// </summary>
        protected override unsafe void ReleaseUnmanagedResources()
        {
            Stop();
            lock (pendingLock)
            {
                while (pendingReads > 0)
                    Monitor.Wait(pendingLock);
            }

            this.frameDataHandle0.Free();
            this.frameDataHandle1.Free();

            Marshal.FreeHGlobal(bulkBuffer0);
            bulkBuffer0 = IntPtr.Zero;
            Marshal.FreeHGlobal(bulkBuffer1);
            bulkBuffer1 = IntPtr.Zero;

            System.Threading.Overlapped.Free((NativeOverlapped*)nativeOverlapped0.ToPointer());
            System.Threading.Overlapped.Free((NativeOverlapped*)nativeOverlapped1.ToPointer());

            base.ReleaseUnmanagedResources();
        }
    }
}
