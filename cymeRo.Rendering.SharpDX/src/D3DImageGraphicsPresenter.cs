/*
 * Presents Toolkit rendering through a WPF D3DImage instead of a swap chain. Each RenderChain owns
 * a back buffer and, when MSAA is on, an extra shared non-MSAA target that D3DImageTextureHandler
 * can open. Present resolves the chain, waits on a GPU event query until the device has finished,
 * then either marks the image dirty or, after a resize, points the image at the new chain and
 * disposes the old one. Resize builds the new chain but leaves the old one attached until that
 * next Present. All chain fields and the disposal are guarded by one lock.
 */
namespace cymeRo.Rendering.SharpDX
{
    using global::SharpDX.Direct3D11;
    using global::SharpDX.DXGI;
    using cytaRia;
    using global::SharpDX.Toolkit.Graphics;
    using System;
    using System.Linq;
    using System.Threading;
    using System.Windows.Interop;

    internal class D3DImageGraphicsPresenter : GraphicsPresenter, ID3DImageContainer
    {
        private readonly object sync;
        /// <summary>
        /// The chain being drawn into; after a resize it is not yet what the image shows.
        /// </summary>
        private RenderChain renderChain;
        /// <summary>
        /// Non-null only between a Resize and the next Present, and holds the chain the image still
        /// displays during that time.
        /// </summary>
        private RenderChain prevRenderChain;
        private readonly Query queryForCompletion;
        private readonly D3DImageTextureHandler imageTextureHandler;

        public D3DImageGraphicsPresenter(GraphicsDevice device, PresentationParameters parameters)
            : base(device, parameters)
        {
            this.sync = new object();

            // The description holds the handle as an object; any value that is not an IntPtr
            // becomes IntPtr.Zero.
            var windowHandle = this.Description.DeviceWindowHandle is IntPtr
                ? (IntPtr)this.Description.DeviceWindowHandle : IntPtr.Zero;
            // Registered with ToDispose so the handler and the query are released along with the
            // presenter.
            this.imageTextureHandler = this.ToDispose(new D3DImageTextureHandler(device.Adapter, windowHandle));

            // An event query, used in Present to detect when the GPU has finished the commands
            // issued before it.
            this.queryForCompletion = this.ToDispose(new Query((global::SharpDX.Direct3D11.Device)device, new QueryDescription()
                {
                    Type = global::SharpDX.Direct3D11.QueryType.Event,
                    Flags = QueryFlags.None,
                }));

            // On this first call both chains are null, so the new chain is attached to the image
            // immediately.
            this.RecreateRenderChain();
        }

        /// <summary>
        /// Taken under the lock so disposal cannot overlap a Present, Resize or BackBuffer read.
        /// </summary>
        protected override void Dispose(bool disposeManagedResources)
        {
            lock (this.sync)
            {
                base.Dispose(disposeManagedResources);
            }
        }

        private void CheckNotDisposed()
        {
            if (this.IsDisposed)
            {
                throw new ObjectDisposedException(typeof(D3DImageGraphicsPresenter).Name);
            }
        }

        public D3DImage Image
        {
            get
            {
                return this.imageTextureHandler.Image;
            }
            set
            {
                this.imageTextureHandler.Image = value;
            }
        }

        public int ImageWidth
        {
            get { return this.Description.BackBufferWidth; }
        }

        public int ImageHeight
        {
            get { return this.Description.BackBufferHeight; }
        }

        public override RenderTarget2D BackBuffer
        {
            get
            {
                // Locked because Resize can replace renderChain on another thread.
                lock (this.sync)
                {
                    return this.renderChain.BackBuffer;
                }
            }
        }

        public override object NativePresenter
        {
            // No native swap chain exists; output leaves through the D3DImage.
            get { return null; }
        }

        public override bool IsFullScreen
        {
            get
            {
                return this.Description.IsFullScreen;
            }
            set
            {
                this.Description.IsFullScreen = value;
            }
        }

        public override void Present()
        {
            lock (this.sync)
            {
                this.CheckNotDisposed();

                this.renderChain.PresentToImageSource();

                var context = (DeviceContext)this.GraphicsDevice;
                context.End(this.queryForCompletion);
                int isCompleted;
                // Busy-waits, yielding the thread, until the query reports completion, so the
                // image never shows a surface the GPU is still writing.
                while (!context.GetData<int>(this.queryForCompletion, out isCompleted) || isCompleted == 0)
                {
                    Thread.Yield();
                }

                // Without a pending resize only a dirty rectangle is needed; after one, the image
                // is switched to the new chain's surface and the displaced chain is released.
                if (this.prevRenderChain == null)
                {
                    this.imageTextureHandler.Invalidate();
                }
                else
                {
                    this.imageTextureHandler.SetSourceTexture(this.renderChain.ImageSource);
                    this.RemoveAndDispose(ref this.prevRenderChain);
                }
            }
        }

        public override bool Resize(int width, int height, Format format, global::SharpDX.DXGI.Rational? refreshRate)
        {
            lock (this.sync)
            {
                this.CheckNotDisposed();

                // If the base presenter rejects the new size, the current chain is kept and
                // nothing else changes.
                if (!base.Resize(width, height, format, refreshRate))
                {
                    return false;
                }

                this.RecreateRenderChain();

                return true;
            }
        }

        /// <summary>
        /// Trace: after the constructor, a Resize moves the attached chain into prevRenderChain and
        /// creates an unattached one; a second Resize before Present disposes that unattached chain
        /// and creates another, leaving prevRenderChain unchanged.
        /// </summary>
        private void RecreateRenderChain()
        {
            if (this.prevRenderChain != null)
            {
                // The pending chain was never attached to the image, so it can be released at once.
                this.RemoveAndDispose(ref this.renderChain);
            }
            else
            {
                this.prevRenderChain = this.renderChain;
            }

            this.renderChain = this.ToDispose(new RenderChain(this.GraphicsDevice, this.Description));
            if (this.prevRenderChain == null)
            {
                this.imageTextureHandler.SetSourceTexture(this.renderChain.ImageSource);
            }
        }

        GraphicsDevice ID3DImageContainer.GraphicsDevice
        {
            get { return this.GraphicsDevice; }
        }

        #region RenderChain
        /// <summary>
        /// Pairs a back buffer for drawing with the surface that the image reads, which is the same
        /// texture when MSAA is off.
        /// </summary>
        private class RenderChain : IDisposable
        {
            private readonly RenderTarget2D backBuffer;
            private readonly RenderTarget2D nonMsaaTarget;

            // Target for adding this SwapChain to D3DImage must be Texture2D with Multisample.Count == 1.
            // So we can't create MSAA render target directly.
            // So, if MSAA is used, create non-MSAA render target additinally and resolve subresource to it before adding.
            // Otherwise, use simple render target.

            private readonly bool isMsaaEnabled;

            public RenderChain(GraphicsDevice device, PresentationParameters pparams)
            {
                // Only formats that D3DImageTextureHandler can map to Direct3D 9 are accepted; any
                // other format throws NotSupportedException.
                if (!D3DImageTextureHandler.SupportedFormats.Contains((Format)pparams.BackBufferFormat))
                {
                    throw new NotSupportedException(
                        string.Format("Format {0} is not supported for back buffer.", pparams.BackBufferFormat));
                }

                this.isMsaaEnabled = (pparams.MultiSampleCount != MSAALevel.None);

                // The back buffer needs the Shared flag only when it is itself the image source,
                // which happens only without MSAA.
                this.backBuffer = CreateBackBuffer(device, pparams, isShared: !this.isMsaaEnabled);

                if (this.isMsaaEnabled)
                {
                    this.nonMsaaTarget = CreateNonMsaaTarget(device, pparams);
                }
            }

            public RenderTarget2D BackBuffer
            {
                get { return this.backBuffer; }
            }

            public RenderTarget2D ImageSource
            {
                // The non-MSAA target when MSAA is on, otherwise the back buffer.
                get { return this.nonMsaaTarget ?? this.backBuffer; }
            }

            public void PresentToImageSource()
            {
                if (this.isMsaaEnabled)
                {
                    var context = (DeviceContext)this.backBuffer.GraphicsDevice;
                    // Resolves mip level 0 of the multisampled back buffer into the single-sample
                    // shared target; without MSAA there is nothing to do.
                    context.ResolveSubresource(this.backBuffer, 0, this.nonMsaaTarget, 0, this.backBuffer.Format);
                }
            }

            public void Dispose()
            {
                DisposableHelper.SafeDispose(this.nonMsaaTarget);
                DisposableHelper.SafeDispose(this.backBuffer);
            }

            private static RenderTarget2D CreateBackBuffer(GraphicsDevice device, PresentationParameters pparams, bool isShared)
            {
                var desc = 
                    pparams.MultiSampleCount == MSAALevel.None 
                    ? RenderTarget2D.CreateDescription(device, pparams.BackBufferWidth, pparams.BackBufferHeight, pparams.BackBufferFormat, TextureFlags.RenderTarget | TextureFlags.ShaderResource)
                    : RenderTarget2D.CreateDescription(device, pparams.BackBufferWidth, pparams.BackBufferHeight, pparams.MultiSampleCount, pparams.BackBufferFormat);

                if (isShared)
                {
                    desc.OptionFlags |= ResourceOptionFlags.Shared;
                }

                var target = RenderTarget2D.New(device, desc);
                return target;
            }

            private static RenderTarget2D CreateNonMsaaTarget(GraphicsDevice device, PresentationParameters pparams)
            {
                // Always shared, because this texture is the one opened through its shared handle.
                var desc = RenderTarget2D.CreateDescription(device, pparams.BackBufferWidth, pparams.BackBufferHeight, pparams.BackBufferFormat, TextureFlags.RenderTarget | TextureFlags.ShaderResource);
                desc.OptionFlags |= ResourceOptionFlags.Shared;

                var target = RenderTarget2D.New(device, desc);
                return target;
            }
        }
        #endregion
    }
}
