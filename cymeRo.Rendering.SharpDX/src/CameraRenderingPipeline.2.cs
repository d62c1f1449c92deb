/*
 * Turns raw camera frame bytes into rendered output by passing them through a fixed chain: the
 * loader decodes the bytes into a buffer, the optional background subtractor post-processes it,
 * the producer makes a texture and the renderer draws it. One lock is shared by both render
 * overloads and Dispose, so a frame never runs while the pipeline is being torn down. The
 * background area can be measured without showing the subtracted image, because computing it and
 * rendering it are switched separately. The pipeline always disposes its four stages, but disposes
 * the device and its presenter only when it was told it owns them.
 */
using System;
using cymeRo.Base.VideoSource;
using zensaNix.VideoPanel;
using cytaRia;

namespace cymeRo.Rendering.SharpDX
{
    using global::SharpDX.Toolkit.Graphics;

    internal class CameraRenderingPipeline : ICameraRenderingPipeline<IVideoPanelChannel>, IDisposable
    {
        readonly GraphicsDevice device;
        /// <summary>
        /// When true, Dispose also releases the device's presenter and the device; otherwise the
        /// caller keeps ownership of both.
        /// </summary>
        readonly bool ownsDevice;

        readonly IVideoPanelChannel destination;
        readonly IFrameLoader loader;
        /// <summary>
        /// May be null; then frames are rendered unchanged and any requested background area comes
        /// back as null.
        /// </summary>
        readonly IBackgroundSubtractor subtractor;
        readonly ITextureProducer producer;
        readonly ITextureRenderer renderer;

        /// <summary>
        /// Volatile so that IsDisposed and the subtraction switch can be read without taking the
        /// lock and still show the latest write from any thread.
        /// </summary>
        volatile bool isDisposed = false;
        volatile bool renderWithBackgroundSubtraction = false;
        /// <summary>
        /// Serialises Render against Dispose, so no stage is disposed while a frame is passing
        /// through it.
        /// </summary>
        readonly object sync = new object();

        internal CameraRenderingPipeline(GraphicsDevice device, IVideoPanelChannel channel,
            IFrameLoader loader, ITextureProducer producer, ITextureRenderer renderer, IBackgroundSubtractor subtractor = null, bool ownsDevice = false)
        {
            this.device = device;
            this.ownsDevice = ownsDevice;

            this.destination = channel;
            this.loader = loader;
            this.subtractor = subtractor;
            this.producer = producer;
            this.renderer = renderer;
        }

        public void Dispose()
        {
            lock (this.sync)
            {
                // A second or concurrent Dispose returns here, so each stage is disposed at most
                // once.
                if (this.IsDisposed)
                {
                    return;
                }

                // Set before anything is released, so a Render waiting on the lock throws
                // ObjectDisposedException instead of using disposed stages.
                this.IsDisposed = true;
                
                DisposableHelper.SafeDispose(this.loader, this.subtractor, this.producer, this.renderer);

                if (this.ownsDevice)
                {
                    // The presenter is released before the device it was created from.
                    DisposableHelper.SafeDispose(this.device.Presenter);
                    this.device.Dispose();
                }

            }
        }

        public bool IsDisposed
        {
            get { return this.isDisposed; }
            private set { this.isDisposed = value; }
        }

        public IVideoPanelChannel Destination
        {
            get { return this.destination; }
        }

        /// <summary>
        /// Read once per frame inside RunSubtraction, so a change takes effect from the next frame
        /// on.
        /// </summary>
        public bool RenderWithBackgroundSubtraction
        {
            get
            {
                return this.renderWithBackgroundSubtraction;
            }
            set
            {
                this.renderWithBackgroundSubtraction = value;
            }
        }

        public void Render(byte[] frameData, int offset, int length)
        {
            this.Render(frameData, offset, length, false);
        }

        /// <summary>
        /// Always asks the subtractor for the area, even when the subtracted image is not the one
        /// shown.
        /// </summary>
        public void Render(byte[] frameData, int offset, int length, out double? backgroundArea)
        {
            backgroundArea = this.Render(frameData, offset, length, true);
        }

        /// <summary>
        /// For example, with a subtractor present, the switch off and computeBackgroundArea true,
        /// the area is measured but the original loaded buffer is what reaches the producer.
        /// </summary>
        private double? Render(byte[] frameData, int offset, int length, bool computeBackgroundArea)
        {
            lock (this.sync)
            {
                this.CheckNotDisposed();

                double? retBackgroundArea = null;

                var image = this.loader.LoadFrame(frameData, offset, length);
                var postProcessedImage = computeBackgroundArea
                    ? this.RunSubtraction(image, out retBackgroundArea)
                    : this.RunSubtraction(image);
                var texture = this.producer.ProduceTexture(postProcessedImage);
                this.renderer.Render(texture);

                return retBackgroundArea;
            }
        }

        /// <summary>
        /// Runs the subtractor whenever one exists, so the area is filled in even when
        /// RenderWithBackgroundSubtraction is false and the input is returned.
        /// </summary>
        private Buffer RunSubtraction(Buffer input, out double? backgroundArea)
        {
            if (this.subtractor != null)
            {
                double ba;
                var subtracted = this.subtractor.Subtract(input, out ba);

                backgroundArea = ba;

                if (this.RenderWithBackgroundSubtraction)
                {
                    return subtracted;
                }
            }
            else
            {
                backgroundArea = null;
            }

            return input;
        }

        /// <summary>
        /// Calls the subtractor only when its output will be rendered, so frames that don't request
        /// the area skip subtraction entirely.
        /// </summary>
        private Buffer RunSubtraction(Buffer input)
        {
            if (this.subtractor != null && this.RenderWithBackgroundSubtraction)
            {
                return this.subtractor.Subtract(input);
            }
            
            return input;
        }
        private void CheckNotDisposed()
        {
            if (this.IsDisposed)
            {
                throw new ObjectDisposedException(typeof(CameraRenderingPipeline).Name);
            }
        }
    }
}
