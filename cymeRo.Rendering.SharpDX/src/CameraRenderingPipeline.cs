/*
 * Runs each camera frame through a fixed GPU chain. The loader uploads the bytes, an optional
 * background subtractor masks them, the producer turns the buffer into a texture, an optional
 * pre-render filter transforms it, and the renderer presents it. One lock serializes rendering,
 * filter replacement and disposal, so a frame never runs against disposed parts, while the
 * volatile fields let the flags and the current filter be read without taking it. The pipeline
 * disposes every part handed to its constructor, including the graphics device and its presenter.
 */
using cytaRia;
using cymeRo.Base.VideoSource;
using zensaNix.VideoPanel;
using SharpDX.Toolkit.Graphics;
using System;
using Buffer = SharpDX.Toolkit.Graphics.Buffer;

namespace cymeRo.Rendering.SharpDX
{
    internal class CameraRenderingPipeline<TDestination> : ICameraRenderingPipeline<TDestination>, IPreRenderFilterable
        where TDestination : class
    {
        private readonly GraphicsDevice device;
        private readonly IFrameLoader loader;
        private readonly IBackgroundSubtractor subtractor;
        private readonly ITextureProducer producer;
        private readonly ITextureRenderer renderer;

        private readonly object sync = new object();
        private volatile bool isDisposed = false;
        private volatile bool renderWithBackgroundSubtraction = false;

        private volatile ITextureFilter preRenderFilter;
        /// <summary>
        /// Read and written only under the lock, so unlike the filter reference it is not volatile.
        /// </summary>
        private bool ownsPreRenderFilter;


        internal CameraRenderingPipeline(
            GraphicsDevice device,
            TDestination destination,
            IFrameLoader loader,
            ITextureProducer producer,
            ITextureRenderer renderer,
            IBackgroundSubtractor subtractor = null)
        {
            this.device = device;
            this.Destination = destination;
            this.loader = loader;
            this.subtractor = subtractor;
            this.producer = producer;
            this.renderer = renderer;
        }


        /// <inheritdoc />
        public void Dispose()
        {
            lock (sync)
            {
                if (!IsDisposed)
                {
                    IsDisposed = true;
                    DisposableHelper.SafeDispose(loader, subtractor, producer, renderer);
                    if (ownsPreRenderFilter)
                    {
                        DisposableHelper.SafeDispose(preRenderFilter);
                    }
                    // The presenter and device are disposed last, after the parts that were
                    // created on them.
                    DisposableHelper.SafeDispose(device.Presenter);
                    device.Dispose();
                }
            }
        }

        /// <inheritdoc />
        public bool IsDisposed
        {
            get { return isDisposed; }
            private set { isDisposed = value; }
        }

        /// <inheritdoc />
        public TDestination Destination { get; }

        /// <inheritdoc />
        public bool RenderWithBackgroundSubtraction
        {
            get { return renderWithBackgroundSubtraction; }
            set { renderWithBackgroundSubtraction = value; }
        }


        /// <inheritdoc />
        GraphicsDevice IPreRenderFilterable.GraphicsDevice => device;

        /// <inheritdoc />
        public ITextureFilter PreRenderFilter => preRenderFilter;

        /// <inheritdoc />
        public void SetPreRenderFilter(ITextureFilter filter, bool ownsFilter)
        {
            lock (sync)
            {
                // The previous filter is disposed only when the pipeline was told it owns it; a
                // filter owned by the caller is just dropped.
                if (ownsPreRenderFilter)
                {
                    DisposableHelper.SafeDispose(preRenderFilter);
                }
                preRenderFilter = filter;
                ownsPreRenderFilter = ownsFilter;
            }
        }


        /// <inheritdoc />
        public void Render(byte[] frameData, int offset, int length)
        {
            Render(frameData, offset, length, false);
        }

        /// <inheritdoc />
        public void Render(byte[] frameData, int offset, int length, out double? backgroundArea)
        {
            backgroundArea = Render(frameData, offset, length, true);
        }

        /// <summary>
        /// Both public Render overloads funnel here. The flag decides only whether the background
        /// area is measured, not whether the subtracted image is shown.
        /// </summary>
        private double? Render(byte[] frameData, int offset, int length, bool computeBackgroundArea)
        {
            lock (sync)
            {
                CheckNotDisposed();
                double? result = null;

                Buffer loaded = loader.LoadFrame(frameData, offset, length);
                Buffer subtracted = computeBackgroundArea 
                    ? RunSubtraction(loaded, out result) 
                    : RunSubtraction(loaded);
                Texture2DBase rendered = producer.ProduceTexture(subtracted);
                Texture2DBase filtered = RunPreRenderFilter(rendered);
                renderer.Render(filtered);

                return result;
            }
        }

        /// <summary>
        /// When a subtractor exists it always runs so the area is measured, but its output is
        /// rendered only if RenderWithBackgroundSubtraction is set. For example, with a subtractor
        /// and the flag off, the caller gets an area while the raw frame is displayed. Without a
        /// subtractor the area is null.
        /// </summary>
        private Buffer RunSubtraction(Buffer input, out double? backgroundArea)
        {
            if (subtractor != null)
            {
                double area;
                Buffer result = subtractor.Subtract(input, out area);
                backgroundArea = area;
                return RenderWithBackgroundSubtraction ? result : input;
            }
            else
            {
                backgroundArea = null;
                return input;
            }
        }

        /// <summary>
        /// Without an area request, subtraction is skipped entirely unless its result will be
        /// displayed.
        /// </summary>
        private Buffer RunSubtraction(Buffer input)
        {
            if (subtractor != null && RenderWithBackgroundSubtraction)
            {
                return subtractor.Subtract(input);
            }
            return input;
        }

        private Texture2DBase RunPreRenderFilter(Texture2DBase input)
        {
            if (preRenderFilter != null)
            {
                return preRenderFilter.Apply(input);
            }
            return input;
        }


        /// <summary>
        /// Called inside the lock, so a frame cannot start after Dispose has released the parts.
        /// </summary>
        private void CheckNotDisposed()
        {
            if (IsDisposed)
            {
                throw new ObjectDisposedException(GetType().Name);
            }
        }
    }
}
