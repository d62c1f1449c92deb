/*
 * Holds the GPU state shared by the background subtractors and dispatches their compute effect. It
 * sets up the immutable background buffer, the output buffer and a per-dispatch-cell counter
 * buffer with a staging copy. RunEffect runs whichever technique the owner passes in.
 * GetBackgroundArea then reads the counters back to the CPU and turns them into a fraction of the
 * frame. The owner must bind these buffers to its effect parameters before the first run.
 */
using System.Linq;
using zalmeRa;
using cymeRo.Base.VideoSource;
using SharpDX;
using SharpDX.Toolkit.Graphics;

namespace cymeRo.Rendering.SharpDX
{
    internal class BackgroundSubtractorCore : DisposableComponent
    {
        private readonly Effect effect;
        private readonly int totalPixels;
        private readonly Int3 dispatchSize;
        private readonly Buffer backgroundBuffer;
        private readonly Buffer outputBuffer;
        private readonly int[] backgroundCount;
        private readonly Buffer backgroundCountBuffer;
        private readonly Buffer backgroundCountBufferStaging;

        public static BackgroundSubtractorCore New(
            DisposeCollector collector,
            Effect effect,
            VideoResolution resolution,
            int bytesPerPixel,
            Size2 pixelsPerThread,
            byte[] background)
        {
            return collector.Collect(new BackgroundSubtractorCore(
                effect, resolution, bytesPerPixel, pixelsPerThread, background));
        }

        private BackgroundSubtractorCore(
            Effect effect,
            VideoResolution resolution,
            int bytesPerPixel,
            Size2 pixelsPerThread,
            byte[] background)
        {
            this.effect = effect;
            totalPixels = resolution.TotalPixels;

            // Integer division gives the thread grid; 640×480 with 4×2 pixels per thread gives
            // 160×240. The subtractors check divisibility so that no pixels are dropped here.
            var sizeInThreads = new Int3(resolution.Width / pixelsPerThread.Width, resolution.Height / pixelsPerThread.Height, 1);
            dispatchSize = effect.GetDispatchSize(sizeInThreads);

            backgroundBuffer = SharpDXFactory.CreateImmutableBuffer(disposeCollector, effect.GraphicsDevice, background);
            outputBuffer = SharpDXFactory.CreateOutputBuffer(disposeCollector, effect.GraphicsDevice, totalPixels * bytesPerPixel);
            // One int counter per X×Y dispatch cell, read back and summed on the CPU.
            backgroundCount = new int[dispatchSize.X * dispatchSize.Y];
            backgroundCountBuffer = SharpDXFactory.CreateOutputBuffer(disposeCollector, effect.GraphicsDevice, backgroundCount.Length * sizeof(int));
            // A staging copy is required because the GPU output buffer cannot be read directly
            // from the CPU.
            backgroundCountBufferStaging = BackgroundCountBuffer.ToStaging(disposeCollector);
        }

        public Buffer BackgroundBuffer => backgroundBuffer;
        public Buffer OutputBuffer => outputBuffer;
        public Buffer BackgroundCountBuffer => backgroundCountBuffer;

        public void RunEffect(EffectTechnique technique)
        {
            // Assigns the technique only when it changes, so repeated calls with the same
            // technique skip the switch.
            if (technique != effect.CurrentTechnique)
            {
                effect.CurrentTechnique = technique;
            }

            effect.ApplyAndDispatch(dispatchSize);
        }

        public double GetBackgroundArea()
        {
            backgroundCountBuffer.GetData(backgroundCountBufferStaging, backgroundCount);
            // Sums whatever the last dispatch left in the counters. For example, counters summing
            // to 76800 over 307200 pixels give 0.25. The subtractors call this right after running
            // their Count technique.
            return (double)backgroundCount.Sum() / totalPixels;
        }
    }
}
