/*
 * Runs an AviExporter on a background thread so callers can hand over frames without waiting for
 * encoding. StartExport builds the exporter and a fixed pool of unmanaged frame buffers. AddFrame
 * moves a buffer from the spare queue, copies the frame into it and puts it on the incoming queue.
 * The worker thread writes incoming buffers and returns them to the spare queue. synchRoot guards
 * the exporter and the recording flag, each queue is locked through its own SyncRoot, and
 * dataEvent wakes the worker after any change. When the pool runs dry or StopExport is called,
 * recording ends and FinishRecording frees the buffers and closes the file.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Threading;

namespace cymeRo
{
    public class ThreadedAviExporter
    {
        private Thread thread;
        private object synchRoot = new object();
        /// <summary>
        /// Cleared only by Shutdown; the worker leaves its loop on the next wake after this becomes
        /// false.
        /// </summary>
        private bool isRunning = true;
        
        private AviExporter exporter;
        
        /// <summary>
        /// Buffers free for AddFrame to fill; together with incomingFrames and any buffer the
        /// worker is writing, they make up the pool allocated in StartExport.
        /// </summary>
        private Queue<IntPtr> spareFrames = new Queue<IntPtr>();
        private Queue<IntPtr> incomingFrames = new Queue<IntPtr>();

        /// <summary>
        /// Auto-reset, so each Set wakes a single wait, and the worker drains every queued frame
        /// per wake instead of one.
        /// </summary>
        private AutoResetEvent dataEvent = new AutoResetEvent(false);
        private Dispatcher dispatcher;

        private bool isRecording;

        public bool IsRecording
        {
            get { return isRecording; }
        }

        private string fileName;
        private int width;
        private int height;
        private TimeSpan timePerFrame;

        private int maxCacheSizeInMegaBytes = 128;
        private int cacheSizeInFrames = 60;
        public double FreeMemoryPercent
        {
            // Read without a lock, so the value is approximate; with 60 buffers of which 15 are
            // spare it gives 25.
            get { return 100.0 * spareFrames.Count / cacheSizeInFrames; }
        }
        public double CacheSizeInMegabytes
        {
            get 
            { 
                // Copied into a local so a concurrent FinishRecording that sets the field to null
                // cannot cause a null reference between the check and the use.
                AviExporter exp = exporter; 
                if (exp == null)
                    return 0;
                else
                    return (exp.FrameSizeInBytes * (double)cacheSizeInFrames / (1024.0 * 1024.0)); 
            }
        }

        public int CacheSizeInFrames
        {
            get { return cacheSizeInFrames; }
        }

        public ThreadedAviExporter()
        {
            dispatcher = Dispatcher.CurrentDispatcher;
            thread = new Thread(new ThreadStart(ThreadRun));
            // Background, so a running worker does not keep the process alive.
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Takes as many frames as fit in maxCacheSizeInMegaBytes, capped at 240; 640x480 gives
        /// 134217728 / 921600 = 145 frames, while 320x240 gives 582 and is capped at 240.
        /// </summary>
        public int GetCacheSizeInFrames(int width, int height)
        {
            int bytesPerFrame = width * height * 3;
            int frames = maxCacheSizeInMegaBytes * 1024 * 1024 / bytesPerFrame;
            frames = Math.Min(frames, 60 * 60 / 15);

            return frames;
        }

        public void StartExport(String fileName, int width, int height, TimeSpan timePerFrame)
        {
            lock (synchRoot)
            {
                // Ignored while a recording is active; after StopExport the exporter is null
                // again, so a new recording can start.
                if (!isRecording && exporter == null)
                {
                    exporter = new AviExporter(fileName, width, height, timePerFrame);
                    lock (((System.Collections.ICollection)spareFrames).SyncRoot)
                    {
                        spareFrames.Clear();
                        cacheSizeInFrames = GetCacheSizeInFrames(width, height);

                        int bytesPerFrame = width * height * 3;
                        for (int i=0; i<cacheSizeInFrames; i++)
                        {
                            IntPtr buffer = Marshal.AllocHGlobal(bytesPerFrame);
                            spareFrames.Enqueue(buffer);
                        }
                    }

                    lock (((System.Collections.ICollection)incomingFrames).SyncRoot)
                    {
                        incomingFrames.Clear();
                    }

                    this.fileName = fileName;
                    this.width = width;
                    this.height = height;
                    this.timePerFrame = timePerFrame;

                    isRecording = true;
                    // Wakes the worker, which finds no frames yet and goes back to waiting.
                    dataEvent.Set();
                }
            }
        }

        /// <summary>
        /// frame must hold at least width*height*3 bytes, with width and height taken from the last
        /// StartExport; the bytes are queued as given, without the row flip of
        /// AviExporter.AddFrame(byte[]).
        /// </summary>
        public void AddFrame(byte[] frame)
        {
            IntPtr bufferPtr = IntPtr.Zero;
            lock (((System.Collections.ICollection)spareFrames).SyncRoot)
            {
                if (spareFrames.Count > 0)
                {
                    bufferPtr = spareFrames.Dequeue();
                }
                else
                {
                    // An empty pool means the writer has fallen behind by the whole cache, or no
                    // recording was started, so this frame is dropped and the worker ends the
                    // recording on its next pass.
                    isRecording = false;
                }
            }

            if (bufferPtr != IntPtr.Zero)
            {
                int sizeInBytes = width * height * 3;
                Marshal.Copy(frame, 0, bufferPtr, sizeInBytes);
                lock (((System.Collections.ICollection)incomingFrames).SyncRoot)
                {
                    incomingFrames.Enqueue(bufferPtr);
                }
                dataEvent.Set();
            }
        }

        public void StopExport()
        {
            lock (synchRoot)
            {
                FinishRecording();
                isRecording = false;
            }
            // Set outside the lock so the worker can wake, find isRecording false and run
            // FinishRecording, which is then a no-op apart from freeing buffers.
            dataEvent.Set();
        }

        public void Shutdown()
        {
            // Must be cleared before StopExport sets the event, so the worker exits instead of
            // waiting again.
            isRunning = false;
            StopExport();
        }

        public event ThreadExceptionEventHandler ThreadException;

        void ThreadRun()
        {
            while (dataEvent.WaitOne())
            {
                if (!isRunning)
                    break;

                while (true)
                {
                    lock (synchRoot)
                    {
                        // Checked before each frame so a stop takes effect even while frames
                        // remain queued; those buffers are freed unwritten.
                        if (!isRecording)
                        {
                            FinishRecording();
                            break;
                        }
                    }

                    IntPtr bufferPtr = IntPtr.Zero;
                    lock (((System.Collections.ICollection)incomingFrames).SyncRoot)
                    {
                        if (incomingFrames.Count > 0)
                        {
                            bufferPtr = incomingFrames.Dequeue();
                        }
                        else
                        {
                            break;
                        }
                    }
                    if (bufferPtr != IntPtr.Zero)
                    {
                        lock (synchRoot)
                        {
                            if (exporter == null)
                            {
                                // The recording finished while this frame was out of both queues,
                                // so its buffer is no longer part of the pool.
                                Marshal.FreeHGlobal(bufferPtr);
                                continue;
                            }
                            try
                            {
                                exporter.AddFrame(bufferPtr);
                            }
                            catch (Exception ex)
                            {
                                // Called while this thread already holds synchRoot; Monitor locks
                                // are re-entrant, so StopExport can take it again here, and the
                                // handler then runs on the worker thread.
                                Shutdown();

                                if (ThreadException != null)
                                {
                                    ThreadException(this, new ThreadExceptionEventArgs(ex));
                                }
                            }
                        }

                        lock (((System.Collections.ICollection)spareFrames).SyncRoot)
                        {
                            // The written buffer goes back to the pool for AddFrame to reuse.
                            spareFrames.Enqueue(bufferPtr);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Callers hold synchRoot, which keeps exporter from changing underneath; queued frames are
        /// discarded, and any buffer the worker holds at that moment is handled after it checks for
        /// a null exporter.
        /// </summary>
        private void FinishRecording()
        {
            lock (((System.Collections.ICollection)incomingFrames).SyncRoot)
            {
                foreach (IntPtr bufferPtr in incomingFrames)
                {
                    Marshal.FreeHGlobal(bufferPtr);
                }
                incomingFrames.Clear();
            }

            lock (((System.Collections.ICollection)spareFrames).SyncRoot)
            {
                foreach (IntPtr bufferPtr in spareFrames)
                {
                    Marshal.FreeHGlobal(bufferPtr);
                }
                spareFrames.Clear();
            }

            if (exporter != null)
            {
                exporter.Close();
            }

            exporter = null;
        }
    }
}
