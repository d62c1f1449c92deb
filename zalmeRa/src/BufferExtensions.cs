/*
 * Helpers for append-style structured buffers used by compute shaders: they read a buffer's hidden
 * item counter back to the CPU through a staging buffer, reset that counter, and make staging
 * copies whose disposal is tracked by a collector.
 */
using SharpDX;
using SharpDX.Direct3D11;
using SharpDX.Toolkit.Graphics;

using Buffer = SharpDX.Toolkit.Graphics.Buffer;

namespace zalmeRa
{
    public static class BufferExtensions
    {
        public static void GetStructuresCount(this Buffer appendBuffer, GraphicsDevice device, Buffer stagingBuffer, ref uint clustersCount)
        {
            ((DeviceContext)device).CopyStructureCount((SharpDX.Direct3D11.Buffer)stagingBuffer, 0, (UnorderedAccessView)appendBuffer);
            // The counter was copied to byte offset 0 of the staging buffer, so reading the start
            // of it gives the item count.
            stagingBuffer.GetData(ref clustersCount);
        }

        /// <summary>
        /// Binding the view to compute slot 0 with an initial count of 0 sets its hidden counter to
        /// zero, and leaves the view bound at that slot.
        /// </summary>
        public static void ResetCounter(this Buffer appendBuffer, GraphicsDevice device)
        {
            ((DeviceContext)device).ComputeShader.SetUnorderedAccessView(0, (UnorderedAccessView)appendBuffer, 0);
        }

        public static Buffer ToStaging(this Buffer buffer, DisposeCollector collector)
        {
            return collector.Collect(buffer.ToStaging());
        }

    }
}
