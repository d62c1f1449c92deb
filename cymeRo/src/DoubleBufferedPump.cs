/*
 * Copies data from a read callback into one of two alternating buffers and starts an asynchronous
 * write of it, so a write can run while the next read fills the other buffer. Each Pump call swaps
 * buffers, reads, waits for the previous write, then starts a new one. Release and Dispose wait
 * for the last pending write.
 */
using System;
using System.Threading.Tasks;

internal sealed class DoubleBufferedPump : IReleasable, IDisposable {
    private readonly Func<Action<byte[], int, int>, int> m_InvokeAction;
    private readonly Func<byte[], int, int, Task> m_InvokeWriteStream;
    private Task m_WriteTask;

    private readonly BufferPair m_BufferWrapper = new BufferPair();

    public DoubleBufferedPump(
        Func<Action<byte[], int, int>, int> invokeAction,
        Func<byte[], int, int, Task> invokeWriteStream
    ) {
        this.m_InvokeAction = invokeAction;
        this.m_InvokeWriteStream = invokeWriteStream;
    }

    public int Pump() {
        // Swapping first leaves the buffer that the pending write may still be using untouched
        // while new data arrives.
        m_BufferWrapper.SwapBuffers();
        int bytesRead = m_InvokeAction.Invoke(
            (a, i, c) => {
                // Keeps the buffer if it holds at least c bytes; otherwise replaces it, so a
                // 4096-byte buffer serves a 100-byte copy.
                byte[] bufferExchange = m_BufferWrapper.GetBuffer(c);
                System.Buffer.BlockCopy(a, i, bufferExchange, 0, c);
            }
        );

        if(bytesRead > 0) {
            // Only one write is in flight at a time; waiting here keeps writes from overlapping.
            SafeWaitWriteTask();
            byte[] completedBuffer = m_BufferWrapper.ActiveBuffer();
            m_WriteTask = m_InvokeWriteStream(completedBuffer, 0, bytesRead);
        }
        return bytesRead;
    }

    private void SafeWaitWriteTask() {
        if(m_WriteTask != null) {
            m_WriteTask.Wait();
            m_WriteTask = null;
        }
    }

    public void Release() {
        this.SafeWaitWriteTask();
    }
    
    public void Dispose() {
        this.SafeWaitWriteTask();
    }

    private sealed class BufferPair {
        private readonly byte[][] m_Buffers = { null, null };
        /// <summary>
        /// Starting at 1 makes the first swap select buffer 0.
        /// </summary>
        private int m_CurrentIdx = 1;

        public void SwapBuffers() {
            m_CurrentIdx = (m_CurrentIdx + 1) % 2;
        }

        public byte[] GetBuffer(int size) {
            byte[] ret = m_Buffers[m_CurrentIdx];
            if(ret == null || ret.Length < size) {
                ret = new byte[size];
                m_Buffers[m_CurrentIdx] = ret;
            }

            return ret;
        }

        public byte[] ActiveBuffer() {
            return m_Buffers[m_CurrentIdx];
        }
    }
}
