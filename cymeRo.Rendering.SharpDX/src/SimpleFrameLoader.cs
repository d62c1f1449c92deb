using zalmeRa;
using SharpDX.Toolkit.Graphics;
using System;
using Buffer = SharpDX.Toolkit.Graphics.Buffer;

namespace cymeRo.Rendering.SharpDX
{
    /// <summary>
    /// Copies frame data to a buffer that can be accessed from 
    /// the GPU for rendering.
    /// </summary>
    public class SimpleFrameLoader : DisposableComponent, IFrameLoader
    {
        private readonly Buffer outputBuffer;

        /// <summary>
        /// Initializes a new instance of the <see cref="SimpleFrameLoader"/> class.
        /// </summary>
        /// <param name="device">The graphics device that will be the target of the render operation.</param>
        /// <param name="bufferSizeInBytes">
        ///  The size of the buffer in which the frame data will be loaded and that is passed to facilitate calling
        /// the <see cref="LoadFrame(byte[], int, int)"/> method.
        /// </param>
        public SimpleFrameLoader(GraphicsDevice device, int bufferSizeInBytes)
        {
            // Elements are 4 bytes wide, which the shaders' per-thread pixel packing relies on.
            outputBuffer = SharpDXFactory.CreateInputBuffer(disposeCollector, device, bufferSizeInBytes, 4);
        }

        /// <summary>
        /// Loads a frame of the data.
        /// </summary>
        /// <param name="frameData">The buffer containing the frame.</param>
        /// <param name="offset">The offset in the buffer.</param>
        /// <param name="length">The length of the frame in the buffer. May be less than the size of the buffer.</param>
        public virtual Buffer LoadFrame(byte[] frameData, int offset, int length)
        {
            // A shorter frame is allowed and leaves the rest of the buffer holding stale data; a
            // longer one is rejected.
            if (length > outputBuffer.Description.SizeInBytes)
            {
                throw new ArgumentOutOfRangeException(nameof(length), "Data length exceeds buffer size.");
            }

            // Discard lets the GPU keep reading the old contents while the new frame is written.
            outputBuffer.SetData(frameData, offset, length, 0, SetDataOptions.Discard);

            return outputBuffer;
        }
    }
}
